/*
 * Builds a translation mod for one language by copying that language's files out of the core data
 * folder. Export runs the interactive steps in order: pick a save folder that starts from the
 * remembered one, store its full path, load the available languages, and ask for exactly one of
 * them. It then remembers that choice, calls ExportMod and opens the save folder. The save path
 * and the last language are written to the configuration and saved before the export begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.ModsLocalizationUtility.Config;
using BelnoFen.ModsLocalizationUtility.Controls;
using BelnoFen.ModsLocalizationUtility.Helpers.FolderSelect;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    public static class LocalizationModExportUtility
    {
        public static void Export(string coreDataPath)
        {
            // The save folder and the language choice are kept in the configuration, so the next
            // export starts from them.
            var configuration = GlobalUtility.Config;

            // select mod save folder
            var modSaveRootPath = configuration[ConfigKeys.LocalizationModSavePath];

            // fetch recently selected languages
            var selectedLanguages = GetLastSelectedLanguages();

            // select mod path
            var folderSelectDialog = new FolderSelectDialog
                                         {
                                             InitialDirectory = modSaveRootPath
                                         };
            // Cancelling the folder dialog stops the export before any setting is changed.
            if (!folderSelectDialog.ShowDialog())
            {
                return;
            }

            // remember the new mod local path
            modSaveRootPath = Path.GetFullPath(folderSelectDialog.FileName);
            configuration[ConfigKeys.LocalizationModSavePath] = modSaveRootPath;
            configuration.SaveSettings();

            // load all languages
            var availableLanguages = ModsLanguagesDefinitionsLoader.Load(coreDataPath);

            // The last stored languages are preselected; when none are stored, the preselection is
            // a single empty string.
            selectedLanguages = LanguagesSelectionDialog.Show(
                "Translation mod export",
                "Please select ONE language to export into the mod:",
                availableLanguages,
                selectedLanguages);
            if (selectedLanguages == null)
            {
                return;
            }

            if (selectedLanguages.Length == 0)
            {
                MessageBox.Show(
                    "No languages selected",
                    "Export cancelled");
                return;
            }

            // A mod holds exactly one language, so both an empty choice and a multiple choice stop
            // the export before anything is written.
            if (selectedLanguages.Length != 1)
            {
                MessageBox.Show(
                    "Selected more than one languages",
                    "Export cancelled");
                return;
            }

            // store last selected modded languages
            configuration[ConfigKeys.LocalizationModSaveLanguages]
                = selectedLanguages.GetJoinedString(",");
            configuration.SaveSettings();

            ExportMod(modSaveRootPath,
                      coreDataPath,
                      selectedLanguages[0]);

            // open folder
            Process.Start(modSaveRootPath);
        }

        internal static void ExportMod(string modSaveRootPath, string coreDataPath, string selectedLanguage)
        {
            // Files go into a subfolder "mod_language.<language>" under the chosen root, with a
            // "data" folder inside it; for "fr", that is <root>/mod_language.fr/data.
            modSaveRootPath = Path.Combine(modSaveRootPath, "mod_language." + selectedLanguage);
            var filesAll = new List<string>();
            FileHelper.GetFilesAtDirectoryRecursive(coreDataPath, coreDataPath, filesAll);

            var saveDataPath = Path.Combine(modSaveRootPath, "data");
            FileHelper.CreateDirectoryIfNotExists(saveDataPath);

            var matchTxt = "." + selectedLanguage + ".txt";
            var matchXml = selectedLanguage + ".xml";

            // Each listed path is joined both to the core data path and to the mod's data folder,
            // so the list is used as paths relative to coreDataPath and the folder layout is kept.
            foreach (var file in filesAll)
            {
                // Matches by suffix, case-insensitively: the localization files "<name>.fr.txt" and
                // the language definition, an XML whose name starts with "language", for "fr".
                if (!file.EndsWith(matchTxt, StringComparison.InvariantCultureIgnoreCase)
                    && !(file.EndsWith(matchXml, StringComparison.InvariantCultureIgnoreCase)
                         && Path.GetFileName(file).StartsWith("language")))
                {
                    continue;
                }

                var destFilePath = Path.Combine(saveDataPath, file);
                FileHelper.CopyFile(Path.Combine(coreDataPath, file),
                                    destFilePath,
                                    true);
            }
        }

        /// <summary>
        /// Returns the stored comma-separated languages with empty items dropped, or a one-element
        /// array holding an empty string when nothing is stored.
        /// </summary>
        private static string[] GetLastSelectedLanguages()
        {
            var selectedLanguagesString
                = GlobalUtility.Config[ConfigKeys.LocalizationModSaveLanguages];
            return !string.IsNullOrEmpty(selectedLanguagesString)
                       ? selectedLanguagesString.Split(new[] { ',' },
                                                       StringSplitOptions.RemoveEmptyEntries)
                       : new[] { string.Empty };
        }
    }
}
