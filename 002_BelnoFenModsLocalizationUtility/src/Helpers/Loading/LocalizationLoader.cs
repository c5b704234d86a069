/*
 * Fills in translation dictionaries for a set of source files in two passes. First every
 * localization file already attached to a source is read as UTF-8 and parsed into its Dictionary.
 * Then each language from availableLanguages that a source lacks gets a new LocalizationFile with
 * an empty dictionary. Languages found on disk but not listed in availableLanguages are kept and
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.ModsLocalizationUtility.DAL;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading
{
    public static class LocalizationLoader
    {
        public static void LoadLocalization(
            string[] availableLanguages,
            ICollection<FileLocalizationData> localizationDataFiles)
        {
            // load all files
            foreach (var file in localizationDataFiles)
            {
                foreach (var kvp in file.LocalizationFilesDictionary)
                {
                    var locFile = kvp.Value;
                    // Read failures happen outside the try and propagate unchanged; only parser
                    // errors are rewrapped, with the file path appended to the message and the
                    // original exception kept as the inner one.
                    var fileContent = File.ReadAllText(locFile.FilePath, Encoding.UTF8);
                    try
                    {
                        locFile.Dictionary = LocalizationFileParser.Parse(fileContent);
                    }
                    catch(Exception ex)
                    {
                        throw new Exception(ex.Message + " at file " + locFile.FilePath, ex);
                    }
                }
            }

            // create all missing localization files
            foreach (var file in localizationDataFiles)
            {
                foreach (var language in availableLanguages)
                {
                    if (!file.LocalizationFilesDictionary.ContainsKey(language))
                    {
                        var locFile = LocalizationFile.CreateForFile(file.SourceFilePath, language);
                        locFile.Dictionary = new Dictionary<string, GameEngine.Common.Localization.Entries.BaseLocalizationEntry>();
                        file.LocalizationFilesDictionary.Add(language, locFile);
                    }
                }
            }
        }
    }
}
