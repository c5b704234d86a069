/*
 * Moves translations between localization entries and CSV files with columns path, key and then
 * one column per language. Export gathers the languages found in the entries, writes a header and
 * one row per entry, and leaves a cell empty when an entry lacks that language. Import checks that
 * every language in the CSV header is known, then asks which of them to apply. It matches each row
 * to an entry by path and key, overwrites only the values that differ, and reports the count of
 * changes and the rows it could not match. The public overloads wrap the file-based ones with file
 * dialogs and message boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.ModsLocalizationUtility.Controls;
using BelnoFen.ModsLocalizationUtility.DAL;
using Kent.Boogaart.KBCsv;
using Microsoft.Win32;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    internal static class LocalizationImportExportUtility
    {
        /// <summary>
        /// The default file name carries today's date, for example
        /// "VoidExpanse_Text_2024-05-01.csv" on that day, in a fixed year-month-day layout.
        /// </summary>
        private static string DefaultFileName => $"VoidExpanse_Text_{DateTime.Today:yyyy-MM-dd}.csv";

        public static void Export(TableLocalizationEntry[] localizationEntries)
        {
            var saveFileDialog = new SaveFileDialog { };
            saveFileDialog.FileName = DefaultFileName;
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = ".csv";
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            var fileName = saveFileDialog.FileName;
            Export(localizationEntries, fileName);

            // Opens Windows Explorer with the written file selected; this runs only when the user
            // confirmed the save dialog.
            Process.Start("explorer.exe", "/select, " + fileName);
        }

        /// <summary>
        /// Writes the entries to a CSV file.
        /// </summary>
        internal static void Export(TableLocalizationEntry[] localizationEntries, string fileName)
        {
            // Columns follow the order in which languages first appear across the entries, so a
            // language present in only one entry still gets its own column.
            var languages = GetEntriesLanguages(localizationEntries);
            // FileMode.Create truncates an existing file, so a re-export replaces it completely.
            using (var fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write))
            using (var writer = new CsvWriter(fileStream))
            {
                // Makes the writer delimit every value, not only those that contain separators or
                // quotes.
                writer.ForceDelimit = true;

                var headerValues = new List<string> { "path", "key" };
                headerValues.AddRange(languages);

                var header = new HeaderRecord(headerValues);
                writer.WriteRecord(header);

                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (var entry in localizationEntries
                                           .OrderBy(e => e.FileLocalPathWithLineForSort))
                {
                    // The record starts with the path and key cells; the loop below then appends
                    // one cell per header language in the same order, so each cell lines up with
                    // its column.
                    var record = new DataRecord(header, entry.FileLocalPath, entry.Key);
                    // ReSharper disable once LoopCanBeConvertedToQuery
                    foreach (var language in languages)
                    {
                        entry.Translations.TryGetValue(language, out var value);
                        // A missing translation is written as an empty cell. Import reads an empty
                        // cell back as equal to a missing value, so the round trip records no
                        // change.
                        record.Add(value ?? string.Empty);
                    }

                    writer.WriteRecord(record);
                }
            }
        }

        public static void Import(TableLocalizationEntry[] localizationEntries)
        {
            var openFileDialog = new OpenFileDialog { };
            openFileDialog.FileName = DefaultFileName;
            openFileDialog.AddExtension = true;
            openFileDialog.DefaultExt = ".csv";
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            Import(
                localizationEntries,
                openFileDialog.FileName,
                csvLanguages => LanguagesSelectionDialog.Show(
                    "Import CSV",
                    "Select language(s) to import:",
                    csvLanguages,
                    new string[0]),
                (text, caption) => MessageBox.Show(text, caption));
        }

        /// <summary>
        /// Applies the translations of a CSV file to the entries; selectLanguages chooses among the
        /// file's languages (null cancels) and showMessage shows a text with its caption.
        /// </summary>
        internal static void Import(
            TableLocalizationEntry[] localizationEntries,
            string fileName,
            Func<string[], string[]> selectLanguages,
            Action<string, string> showMessage)
        {
            // Builds a lookup from path to key to entry. Keys must be unique within a path,
            // because ToDictionary throws on a duplicate key before anything is read.
            var localizationEntriesDict = localizationEntries
                .GroupBy(e => e.FileLocalPath)
                .ToDictionary(g => g.Key, g => g.ToList().ToDictionary(v => v.Key));

            var languages = GetEntriesLanguages(localizationEntries);

            var unknownEntries = new List<UnknownEntry>();
            var countUpdatedValues = 0;
            var modifications = new List<Modification>();
            // FileShare.ReadWrite lets the file be read even while another process has it open for
            // writing.
            using (var fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var csvReader = new CsvReader(fileStream))
            {
                // Leading and trailing spaces are kept, so a value that differs only in whitespace
                // still counts as a change.
                csvReader.PreserveLeadingWhiteSpace = true;
                csvReader.PreserveTrailingWhiteSpace = true;
                // The first two header columns are taken to be path and key, and every later
                // column is taken to be a language.
                var csvLanguages = csvReader.ReadHeaderRecord().Skip(2).ToArray();
                foreach (var csvLanguage in csvLanguages)
                {
                    // Any unknown language column aborts the whole import before any entry is
                    // changed.
                    if (!languages.Contains(csvLanguage))
                    {
                        showMessage(
                            $"Current localization entries doesn't have language: \"{csvLanguage}\"",
                            "Import error");
                        return;
                    }
                }

                csvLanguages = selectLanguages(csvLanguages);
                if (csvLanguages == null)
                {
                    return;
                }

                if (csvLanguages.Length == 0)
                {
                    // warn no languages selected
                    showMessage(
                        "No languages selected",
                        "Import cancelled");
                    return;
                }

                // process import
                while (csvReader.HasMoreRecords)
                {
                    var csvEntry = csvReader.ReadDataRecord();
                    var path = csvEntry["path"];
                    var key = csvEntry["key"];

                    // A row whose path or key has no matching entry is recorded and skipped.
                    if (!localizationEntriesDict.TryGetValue(path, out var localizationEntriesDictByKey) ||
                        !localizationEntriesDictByKey.TryGetValue(key, out var localizationEntry))
                    {
                        // unable to find entry
                        unknownEntries.Add(new UnknownEntry(path, key));
                        continue;
                    }

                    // Only the selected languages are applied. For example, with selection ["fr"],
                    // the row a.txt,k1,Hi,Salut sets k1's fr value from "Bonjour" to "Salut" and
                    // adds one Modification, while its en value stays as it was.
                    foreach (var language in csvLanguages)
                    {
                        // An entry lacking the language reads as empty, as Export writes its cell.
                        var currentValue = localizationEntry.Translations.TryGetValue(language, out var value) ? value : string.Empty;
                        var newValue = csvEntry[language];

                        // Unchanged values are neither written nor counted, so "Modifications
                        // done" counts changed cells, not rows.
                        if (currentValue != newValue)
                        {
                            localizationEntry.Translations[language] = newValue;
                            modifications.Add(new Modification(path, key, currentValue, newValue));
                        }
                    }

                    countUpdatedValues++;
                }
            }

            var sb = new StringBuilder("Modifications done: ");
            sb.Append(modifications.Count);
            if (unknownEntries.Count > 0)
            {
                sb.AppendLine();
                sb.Append("Unknown entries count: ");
                sb.AppendLine((unknownEntries.Count)
                                  .ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
                sb.AppendLine("Unknown entries list: (30 max)");
                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (var unknownEntry in unknownEntries.Take(20))
                {
                    sb.Append("   ")
                      .Append(unknownEntry.Path)
                      .Append(": ")
                      .AppendLine(unknownEntry.Key);
                }
            }

            showMessage(sb.ToString(), "Import results");
        }

        /// <summary>
        /// Returns the distinct translation language keys in order of first appearance. For
        /// example, entries {en, fr} and {en, de} give [en, fr, de]; Export uses this order for its
        /// columns.
        /// </summary>
        private static string[] GetEntriesLanguages(TableLocalizationEntry[] localizationEntries)
        {
            return localizationEntries
                   .SelectMany(e => e.Translations.Keys)
                   // ReSharper disable once SimplifyLinqExpression
                   .GroupBy(p => p)
                   .Select(p => p.Key)
                   .ToArray();
        }

        /// <summary>
        /// Records one changed cell: its entry's path and key, and the old and new values.
        /// </summary>
        internal struct Modification
        {
            public readonly string Key;

            public readonly string Path;

            public readonly string ValueFrom;

            public readonly string ValueTo;

            public Modification(string path, string key, string valueFrom, string valueTo)
            {
                this.Key = key;
                this.Path = path;
                this.ValueFrom = valueFrom;
                this.ValueTo = valueTo;
            }
        }

        /// <summary>
        /// Identifies a CSV row whose path and key match no entry.
        /// </summary>
        internal struct UnknownEntry
        {
            public readonly string Key;

            public readonly string Path;

            public UnknownEntry(string path, string key)
            {
                this.Path = path;
                this.Key = key;
            }
        }
    }
}
