using System.Collections.Generic;
using System.Linq;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading
{
    /// <summary>
    /// Loads a Core folder's data into the rows of the main window's four tabs.
    /// </summary>
    public static class ModsLocalizationDataLoader
    {
        /// <summary>
        /// Returns the rows in tab order: 0 data XMLs, 1 UI, 2 topics, 3 scripts. The data path must
        /// end with a separator; languages gets every defined language.
        /// </summary>
        public static List<TableLocalizationEntry>[] Load(string folderPathCoreData, out string[] languages)
        {
            var allLanguages = languages = ModsLanguagesDefinitionsLoader.Load(folderPathCoreData);
            return new[]
            {
                ModsLocalizationDataXmlLoader.LoadXmlsData(folderPathCoreData, allLanguages),
                ModsLocalizationDataXmlLoader.LoadUIData(folderPathCoreData, allLanguages),
                ModsLocalizationDataScriptsLoader.LoadTopicsData(folderPathCoreData, allLanguages),
                ModsLocalizationDataScriptsLoader.LoadScriptsData(folderPathCoreData, allLanguages)
            }.Select(files => CreateEntries(folderPathCoreData, allLanguages, files)).ToArray();
        }

        /// <summary>
        /// One row per variable, with a translation for every language, empty when missing. A
        /// topic XML shares its script's variables: the XML's own variables are its rows, the
        /// others the script's.
        /// </summary>
        private static List<TableLocalizationEntry> CreateEntries(
            string folderPathCoreData,
            string[] languages,
            List<FileLocalizationData> files)
        {
            var entries = new List<TableLocalizationEntry>();
            foreach (var file in files)
            {
                foreach (var variable in file.Variables.Values)
                {
                    var isXmlVariable = variable is XmlLocalizableVariable;
                    if (file.HasDependencies && isXmlVariable
                        || file.IsConnectedToAnotherSourceFile && !isXmlVariable)
                    {
                        continue;
                    }

                    var translations = languages.ToDictionary(
                        language => language,
                        language => file.LocalizationFilesDictionary.TryGetValue(language, out var localizationFile)
                                    && localizationFile.Dictionary.TryGetValue(variable.Key, out var entry)
                                        ? entry.GetEditableText()
                                        : string.Empty);
                    entries.Add(
                        new TableLocalizationEntry(
                            variable,
                            file,
                            file.SourceFilePath.Substring(folderPathCoreData.Length),
                            translations));
                }
            }

            return entries;
        }
    }
}
