/*
 * Writes edited localization entries back to disk. GetModifiedFilesGroups picks each source file
 * that has a modified entry and adds the entries of its connected and dependent files. Save then
 * takes that dictionary through three passes. First, JavaScript sources with modified entries get
 * new keys and have their script text rewritten. Second, each XML source has its XPath-bound
 * values and text nodes updated, and each group not connected to another source file gets its
 * per-locale localization files written. Last, all entries are marked unmodified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    public class LocalizationSaveUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(Dictionary<FileLocalizationData, List<TableLocalizationEntry>> modifiedFilesGroups)
        {
            // JavaScript pre-processing runs before the write loop because it assigns the "$" keys
            // that WriteLocalizationFile later writes into the localization files. Only JavaScript
            // groups with at least one modified entry are rewritten.
            foreach (var modifiedFilesGroup in modifiedFilesGroups.Where(p => p.Key.FileType == FileType.JavaScript && p.Value.Any(v => v.IsModified)))
            {
                PreProcessJavascriptFile(modifiedFilesGroup.Key, modifiedFilesGroup.Value.Where(e => e.Variable is JavascriptLocalizableVariable).ToList());
            }

            foreach (var modifiedFilesGroup in modifiedFilesGroups)
            {
                var localizationData = modifiedFilesGroup.Key;
                if (localizationData.FileType == FileType.XML)
                {
                    // xml localization

                    var xmlLocalizationEntriesGroupped = modifiedFilesGroup.Value.Where(s => s.Variable is XmlLocalizableVariable v && v.XPath != null).ToList();
                    // Only entries bound to an XPath are written as variable references; when the
                    // group has none, the file is not touched at this step.
                    if (xmlLocalizationEntriesGroupped.Count > 0)
                    {
                        UpdateXmlVariables(localizationData.SourceFilePath, xmlLocalizationEntriesGroupped);
                    }

                    //xml text nodes localization

                    var localizationEntries = modifiedFilesGroup.Value.Where(s => !s.Key.StartsWith("$")).ToList();
                    // Entries whose key does not start with "$" are treated as dotted text-node
                    // paths. UpdateXmlText runs even when this list is empty, so the file is still
                    // loaded and saved again.
                    UpdateXmlText(localizationData.SourceFilePath, localizationEntries);
                }

                WriteLocalizationFile(modifiedFilesGroup.Key, modifiedFilesGroup);
            }

            foreach (var modifiedFilesGroup in modifiedFilesGroups)
            {
                foreach (var localizationEntry in modifiedFilesGroup.Value)
                {
                    // Flags are cleared only after every group has been written, so an exception
                    // in an earlier pass leaves all entries still marked modified.
                    localizationEntry.IsModified = false;
                }
            }
        }

        /// <summary>
        /// The files to save with the entries to write for each, as DoSave hands them to Save.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<FileLocalizationData, List<TableLocalizationEntry>> GetModifiedFilesGroups(TableLocalizationEntry[] allLocalizationEntries)
        {
            // Each list holds every entry of its file, not only the modified ones, because the
            // localization file is rewritten as a whole.
            var dirtyFiles = allLocalizationEntries
                                 .GroupBy(e => e.FileLocalizationData)
                                 .Where(g => g.Any(e => e.IsModified))
                                 .ToDictionary(
                                     p => p.Key,
                                     p => p.ToList());

            // first, let's analyze dependencies
            if (dirtyFiles.Any(p => p.Key.IsConnectedToAnotherSourceFile)
                || dirtyFiles.Any(p => p.Key.HasDependencies))
            {
                // ToList takes a snapshot, so dirtyFiles can gain keys inside the loop. A file
                // connected to another source file has its entries merged with those of the
                // connected file under that file's key. If the connected file has no entries,
                // nothing is added.
                foreach (var pair in dirtyFiles
                    .Where(p => p.Key.IsConnectedToAnotherSourceFile)
                    .ToList())
                {
                    var entries = allLocalizationEntries
                                      .Where(e => e.FileLocalizationData == pair.Key.ConnectedSourceFile)
                                      .ToList();

                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    entries.AddRange(pair.Value);
                    // The list starts with the connected file's entries, so fileData is that
                    // file's key and not pair.Key.
                    var fileData = entries.First().FileLocalizationData;

                    if (dirtyFiles.TryGetValue(fileData, out var list))
                    {
                        foreach (var entry in entries)
                        {
                            list.AddIfNotContains(entry);
                        }
                    }
                    else
                    {
                        dirtyFiles.Add(fileData, entries);
                    }
                }

                // Each file with dependencies gets every entry of its dependent files appended to
                // its own list. AddIfNotContains keeps entries that are already present from being
                // duplicated.
                foreach (var pair in dirtyFiles
                    .Where(p => p.Key.HasDependencies)
                    .ToList())
                {
                    foreach (var file in pair.Key.DependentSourceFiles)
                    {
                        foreach (var entry in allLocalizationEntries)
                        {
                            if (entry.FileLocalizationData == file)
                            {
                                pair.Value.AddIfNotContains(entry);
                            }
                        }
                    }
                }
            }

            return dirtyFiles;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PreProcessJavascriptFile(FileLocalizationData localizationData, List<TableLocalizationEntry> entries)
        {
            foreach (var group in entries.Select(e => (JavascriptLocalizableVariable)e.Variable)
                                         .GroupBy(e => e.ShortName))
            {
                var shortName = group.Key;
                // New keys continue after the highest number that a key of the file (its .txt
                // included) has for this short name; with no parsable existing number, numbering
                // starts at 1, so keys look like $name0001, $name0002.
                var idNum = localizationData.Variables.Keys
                                            .Where(k => k.StartsWith("$" + shortName))
                                            .Max(k => BaseScriptEntryDefinition.ParseIdNumberFromString(k))
                            ?? 0;
                // The first new key is one past the highest existing number. For example, if the
                // highest is $name0003, the new keys are $name0004, $name0005 and so on.
                idNum++;

                // Only variables that need extraction receive fresh keys; the others keep the key
                // they already have.
                foreach (var variable in group.Where(v => v.IsNeedExtraction))
                {
                    variable.Key = string.Format(
                                                      "${0}{1}",
                                                      shortName,
                                                      idNum++.ToString("0000"));
                }
            }

            foreach (var entry in entries)
            {
                var variable = (JavascriptLocalizableVariable)entry.Variable;
                // Each variable's comment carries the en_us text, which ReplaceScriptEntry passes
                // on to the script definition through the entry.
                variable.Comment = entry.Translations["en_us"];
            }

            var body = new StringBuilder(JavascriptLoader.LoadScriptBodyFromFile(localizationData.SourceFilePath));

            // nextVarOffset accumulates the length change from earlier replacements, which is why
            // entries are handled in ascending FilePosition. For example, if the first replacement
            // lengthens the body by 12 characters, a variable recorded at position 500 is replaced
            // at 512.
            var nextVarOffset = 0;

            foreach (var localizationEntry in entries.OrderBy(e => ((JavascriptLocalizableVariable)e.Variable).FilePosition)
                                                     .ToList())
            {
                ReplaceScriptEntry(body, localizationEntry, ref nextVarOffset);
            }

            // The script is written to a .tmp file and then moved over the source, so the source
            // is only replaced once the full body has been written.
            File.WriteAllBytes(
                localizationData.SourceFilePath + ".tmp",
                Encoding.UTF8.GetBytes(body.ToString()));
            FileHelper.MoveFile(localizationData.SourceFilePath + ".tmp",
                                localizationData.SourceFilePath,
                                true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReplaceScriptEntry(StringBuilder scriptBody, TableLocalizationEntry localizationEntry, ref int nextVarOffset)
        {
            var jsVariable = (JavascriptLocalizableVariable)localizationEntry.Variable;
            // A connected variable that is not the primary one is skipped and leaves the offset
            // unchanged; only the primary variable edits the shared script text.
            if (jsVariable.HasConnectedVariables && !jsVariable.IsPrimaryVariable)
            {
                return;
            }

            jsVariable.ScriptDefinition.Replace(
                scriptBody,
                localizationEntry,
                jsVariable.Parameters,
                jsVariable.IsNeedExtraction,
                nextVarOffset + jsVariable.FilePosition,
                out var offsetDelta);

            nextVarOffset += offsetDelta;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateXmlText(string sourceFilePath, List<TableLocalizationEntry> localizationEntries)
        {
            var doc = XmlLoader.LoadDocumentFromFile(sourceFilePath, LoadOptions.PreserveWhitespace);

            foreach (var localizationEntry in localizationEntries)
            {
                // The key's dots become XPath steps relative to the root, so "a.b.c" selects
                // a/b/c.
                var xPath = localizationEntry.Key.Replace('.', '/');
                var node = doc.Root.XPathSelectElement(xPath);
                string value = localizationEntry.Translations["en_us"];
                // The doubly escaped form is unescaped first; otherwise the second Replace would
                // turn \\" into \" and leave a stray backslash.
                value = value.Replace("\\\\\"", "\"").Replace("\\\"", "\"");
                node.Value = value;
            }

            // Loading with PreserveWhitespace and saving with DisableFormatting keeps the file's
            // original layout.
            doc.Save(sourceFilePath, SaveOptions.DisableFormatting);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateXmlVariables(string sourceFilePath, IEnumerable<TableLocalizationEntry> localizationEntries)
        {
            var doc = XmlLoader.LoadDocumentFromFile(sourceFilePath, LoadOptions.PreserveWhitespace);

            foreach (var localizationEntry in localizationEntries)
            {
                if (localizationEntry.Variable is XmlLocalizableVariable variable)
                {
                    // The XPath is evaluated from the document, and the first matching element
                    // receives the entry key, so the XML points at the localization key rather
                    // than holding the text.
                    var node = ((IEnumerable)doc.XPathEvaluate(variable.XPath)).Cast<XElement>().FirstOrDefault();
                    node.Value = localizationEntry.Key;
                }
            }

            doc.Save(sourceFilePath, SaveOptions.DisableFormatting);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteLocalizationFile(FileLocalizationData fileLocalizationData, KeyValuePair<FileLocalizationData, List<TableLocalizationEntry>> localizationEntries)
        {
            // Connected files are skipped because their entries are written with the group of the
            // source file they are connected to.
            if (!localizationEntries.Value.Any()
                || fileLocalizationData.IsConnectedToAnotherSourceFile)
            {
                return;
            }

            // For files other than VirtualUI, en_us values are written only for "$" keys; the
            // remaining en_us text is already stored in the source XML.
            var doTrimForEnUs = fileLocalizationData.FileType != FileType.VirtualUI;

            var outputs = new Dictionary<string, List<KeyValuePair<string, string>>>();
            // The set of locales comes from the first entry's translations.
            foreach (var locale in localizationEntries.Value.First().Translations.Keys)
            {
                outputs[locale] = new List<KeyValuePair<string, string>>();
            }

            foreach (var localizationEntry in localizationEntries.Value)
            {
                foreach (var keyValuePair in localizationEntry.Translations)
                {
                    var locale = keyValuePair.Key;
                    var isMainLocale = locale == "en_us";
                    // In locales other than en_us, empty translations are left out, so the game
                    // falls back for those keys.
                    if (isMainLocale
                        || !string.IsNullOrEmpty(keyValuePair.Value))
                    {
                        if (doTrimForEnUs && isMainLocale && !localizationEntry.Key.StartsWith("$"))
                        {
                            continue;
                        }

                        outputs[locale].Add(new KeyValuePair<string, string>(localizationEntry.Key, keyValuePair.Value));
                    }
                }
            }

            // Values line up in one column after the longest key plus 8. For example, with a
            // longest key of 12 characters, each "key:" is padded to 20 characters.
            var padLength = localizationEntries.Value.Max(l => l.Key.Length) + 8;

            foreach (var keyValuePair in outputs)
            {
                var locale = keyValuePair.Key;
                var sb = new StringBuilder();
                foreach (var kvp in keyValuePair.Value)
                {
                    var valueToWrite = LocalizationFileParser.EscapeValueForSaving(kvp.Value);
                    var valueSplit = valueToWrite.Split(new[] { "\n" }, StringSplitOptions.None);
                    var line = (kvp.Key + ":").PadRight(padLength);
                    var firstLine = valueSplit[0];
                    if (valueSplit.Length > 1)
                    {
                        // Continuation lines are indented to the value column, and the extra
                        // "\r\n" together with AppendLine leaves a blank line after a multi-line
                        // value.
                        line += string.Join("\r\n" + new string(' ', padLength), valueSplit);
                        line += "\r\n";
                    }
                    else
                    {
                        line += firstLine;
                    }

                    sb.AppendLine(line);
                }

                var content = sb.ToString();

                var conf = LocalizationFile.CreateForFile(fileLocalizationData.SourceFilePath, locale);
                var filePath = conf.FilePath;
                // A locale that ends up with no lines has its existing localization file deleted
                // instead of being left as an empty file.
                if (content.Length > 0)
                {
                    var localeDirectory = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(localeDirectory))
                    {
                        Directory.CreateDirectory(localeDirectory);
                    }

                    File.WriteAllText(filePath, content, Encoding.UTF8);
                }
                else if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }
    }
}
