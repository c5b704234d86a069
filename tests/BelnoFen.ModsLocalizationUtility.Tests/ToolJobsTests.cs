/*
 * Exercises the localization tool's jobs against a CoreFolder: CSV export and import of
 * translation rows, export of one language as a mod, saving hidden languages into the config, and
 * the main window's row filter. Each test works inside its own CoreFolder, disposed at the end of
 * a using block. Tests that change the static HiddenLanguagesHelper.HiddenLanguages put back an
 * empty array in a finally block, because the value would otherwise reach later tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BelnoFen.ModsLocalizationUtility;
using BelnoFen.ModsLocalizationUtility.Config;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.Helpers;
using BelnoFen.ModsLocalizationUtility.ViewModels;
using Xunit;

namespace BelnoFen.ModsLocalizationUtility.Tests
{
    public class ToolJobsTests
    {
        [Fact]
        public void CsvExportThenImport_EditedCell_ChangesOnlyThatTranslation()
        {
            using (var core = new CoreFolder())
            {
                // A row without a de translation gets an empty de cell, which imports as no change.
                var bare = new TableLocalizationEntry(new XmlLocalizableVariable("x", 0, false, null), null, "x.xml", new Dictionary<string, string> { { "en_us", "X" } });
                // The import runs against the same rows it was exported from, so each CSV line
                // finds its row by the path and key columns.
                var rows = CoreFolder.All(core.Load()).Concat(new[] { bare }).ToArray();
                var csv = Path.Combine(core.Root, "texts.csv");
                LocalizationImportExportUtility.Export(rows, csv);
                // Changes only the cell holding "Gut" into a CSV-quoted value that has a comma and
                // doubled quotes. By the standard CSV quoting rules, the surrounding quotes are
                // removed and each doubled quote becomes one quote.
                File.WriteAllText(csv, File.ReadAllText(csv).Replace("\"Gut\"", "\"Sehr, \"\"gut\"\"\""));
                var messages = new List<string>();

                // The language selector passes every language through unchanged, and each message
                // the import would show is collected instead.
                LocalizationImportExportUtility.Import(rows, csv, languages => languages, (text, caption) => messages.Add(text));

                var row = CoreFolder.Row(rows, "ui_ok");
                Assert.Equal("Sehr, \"gut\"", row.Translations["de"]);
                Assert.True(row.IsModified);
                // A single message with a count of one shows that no row except the edited one
                // counted as changed, including the bare row.
                Assert.StartsWith("Modifications done: 1", messages.Single());
            }
        }

        [Fact]
        public void CsvImport_UnknownLanguageColumnOrShortRow_IsRefused()
        {
            using (var core = new CoreFolder())
            {
                var rows = CoreFolder.All(core.Load());
                var csv = Path.Combine(core.Root, "texts.csv");
                // The header names fr, a column the test expects the import to refuse.
                File.WriteAllText(csv, "path,key,fr\nlanguages/ui.xml,ui_ok,Bon\n");
                var captions = new List<string>();

                LocalizationImportExportUtility.Import(rows, csv, languages => languages, (text, caption) => captions.Add(caption));

                // The unknown column is reported through the message callback with this caption
                // rather than thrown, and ui_ok is left unmodified.
                Assert.Equal(new[] { "Import error" }, captions);
                Assert.False(CoreFolder.Row(rows, "ui_ok").IsModified);

                // A row that lacks the de cell fails the import instead of erasing "Gut".
                File.WriteAllText(csv, "path,key,en_us,de\nlanguages/ui.xml,ui_ok,OK\n");
                // Unlike the unknown column, a short row surfaces as an exception out of Import.
                Assert.Throws<InvalidDataException>(
                    () => LocalizationImportExportUtility.Import(rows, csv, languages => languages, (text, caption) => captions.Add(caption)));
                Assert.Equal("Gut", CoreFolder.Row(rows, "ui_ok").Translations["de"]);
            }
        }

        [Fact]
        public void ExportMod_Language_CopiesItsFilesUnderData()
        {
            using (var core = new CoreFolder())
            {
                var target = Path.Combine(core.Root, "mods");

                // Exports the de files from the core data folder into a new mod under the target
                // folder.
                LocalizationModExportUtility.ExportMod(target, core.Data, "de");

                // The mod folder is named after the language code and its files sit under data;
                // the trailing separator lets Substring cut each path to its part below data.
                var modData = Path.Combine(target, "mod_language.de", "data") + Path.DirectorySeparatorChar;
                // Paths are compared with forward slashes and in ordinal order, so the check holds
                // whatever separator or listing order the file system gives.
                Assert.Equal(
                    new[]
                        {
                            "items/localization/items.de.txt", "languages/language_de.xml",
                            "languages/localization/ui.de.txt", "topics/localization/t.de.txt"
                        },
                    Directory.GetFiles(modData, "*", SearchOption.AllDirectories)
                             .Select(f => f.Substring(modData.Length).Replace('\\', '/'))
                             .OrderBy(f => f, System.StringComparer.Ordinal));
                // The exported file carries the same text as its source in the core folder.
                Assert.Equal(core.Read("items/localization/items.de.txt"), File.ReadAllText(modData + "items/localization/items.de.txt"));
            }
        }

        [Fact]
        public void HiddenLanguages_AreSavedAndReadBackAfterReload()
        {
            using (new CoreFolder())
            {
                try
                {
                    // The test expects the setter to save the list, since LoadSettings rereads the
                    // settings before the asserts run.
                    HiddenLanguagesHelper.HiddenLanguages = new[] { "de", "fr" };
                    GlobalUtility.Config.LoadSettings();

                    // The list is stored as one comma-joined string.
                    Assert.Equal("de,fr", GlobalUtility.Config[ConfigKeys.HiddenLanguages]);
                    // Saving the hidden languages leaves the core root path at its empty value.
                    Assert.Equal(string.Empty, GlobalUtility.Config[ConfigKeys.CoreRootPath]);
                    Assert.True(HiddenLanguagesHelper.IsLanguageHidden("fr"));
                }
                finally
                {
                    // Resets the static list so later tests start with no hidden language.
                    HiddenLanguagesHelper.HiddenLanguages = new string[0];
                }
            }
        }

        [Fact]
        public void Filter_UntranslatedAndText_KeepTheRowsTheyMatch()
        {
            using (var core = new CoreFolder())
            {
                // The second loaded collection supplies the rows the filter is run over.
                var rows = core.Load()[1];
                // The view model's constructor needs WPF, which Mono lacks: the filter runs on an
                // instance made without it, as the grid's view calls it.
                var viewModel = (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
                // FilterMethod is private, so it is fetched by reflection and then called once per
                // row.
                var filter = typeof(MainWindowViewModel).GetMethod("FilterMethod", BindingFlags.NonPublic | BindingFlags.Instance);
                // Kept lists the keys of the rows the filter accepts, in their original order.
                string[] Kept() => rows.Where(r => (bool)filter.Invoke(viewModel, new object[] { r })).Select(r => r.Key).ToArray();

                viewModel.IsFilterUntranslated = true;
                // Of these rows, only ui_quit lacks a translation.
                Assert.Equal(new[] { "ui_quit" }, Kept());
                try
                {
                    // A row missing only a hidden translation counts as translated.
                    HiddenLanguagesHelper.HiddenLanguages = new[] { "de" };
                    // Nothing is kept once de is hidden, so de is the only translation ui_quit
                    // lacks.
                    Assert.Empty(Kept());
                }
                finally
                {
                    HiddenLanguagesHelper.HiddenLanguages = new string[0];
                }

                viewModel.IsFilterUntranslated = false;
                // The text filter ignores case: GUT keeps the row whose de text is Gut.
                viewModel.TextFilter = "GUT";
                Assert.Equal(new[] { "ui_ok" }, Kept());
            }
        }
    }
}
