/*
 * Builds the translation dictionary for one script from .txt files placed beside it or in its
 * 'localization' subfolder. Base languages are read first and the requested language last, so
 * later files overwrite earlier keys. Keys are used exactly as they appear in the files, with no
 * file-name prefix, and are compared case-sensitively. Missing files are skipped, so the result
 * may be empty.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System.Collections.Generic;
    using System.IO;
    using BelnoFen.GameEngine.Common.Localization.Entries;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization;

    public static class ScriptsLocalizationUtility
    {
        public static Dictionary<string, BaseLocalizationEntry> GetScriptLocalizationDictionary(
            XmlLanguageDefinition languageDefinition,
            IFileSystemProvider fileSystemProvider,
            string scriptFilePath)
        {
            var currentLanguage = languageDefinition.LanguageID;

            var resultDictionary = new Dictionary<string, BaseLocalizationEntry>();

            // Removes the file name and keeps the folder with its trailing separator;
            // 'scripts/quest/intro.lua' gives 'scripts/quest/'.
            var xmlFolderPath = scriptFilePath.Remove(scriptFilePath.Length - Path.GetFileName(scriptFilePath).Length);

            // need to fill dictionary with base language keys & values first
            if (languageDefinition.BaseLanguages != null)
            {
                foreach (var baseLanguage in languageDefinition.BaseLanguages)
                {
                    LoadLocalizationIfAvailable(
                        fileSystemProvider,
                        scriptFilePath,
                        baseLanguage,
                        xmlFolderPath,
                        resultDictionary);
                }
            }

            LoadLocalizationIfAvailable(fileSystemProvider, scriptFilePath, currentLanguage, xmlFolderPath, resultDictionary);
            return resultDictionary;
        }

        private static void LoadLocalizationIfAvailable(
            IFileSystemProvider fileSystemProvider,
            string scriptFilePath,
            string languageID,
            string xmlFolderPath,
            Dictionary<string, BaseLocalizationEntry> resultDictionary)
        {
            // Script 'intro.lua' with language 'de' gives 'intro.de.txt', which is looked for
            // first beside the script and then under 'localization/'.
            var localizationFileName = Path.GetFileNameWithoutExtension(scriptFilePath) + "." + languageID + ".txt";

            var file = fileSystemProvider.GetFile(xmlFolderPath + localizationFileName);
            if (file == null)
            {
                // alternative location for localization files - within subfolder 'localization'
                file = fileSystemProvider.GetFile(xmlFolderPath + "localization" + '/' + localizationFileName);
            }

            if (file == null)
            {
                return;
            }

            var parsedFile = LocalizationFileParser.Parse(fileSystemProvider.LoadFileContent(file));

            foreach (var pair in parsedFile)
            {
                // override existing
                resultDictionary[pair.Key] = pair.Value;
            }
        }
    }
}
