/*
 * Describes one localization text file by its path, language and base name, plus its parsed
 * entries, which stay null until a caller assigns Dictionary. Paths follow the pattern
 * name.language.txt. CreateForFile builds such a path from a source file, and ParseFromPath reads
 * the name and language back out of one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using BelnoFen.GameEngine.Common.Localization.Entries;

namespace BelnoFen.ModsLocalizationUtility.DAL
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LocalizationFile
    {
        public readonly string FilePath;

        public readonly string Language;

        public readonly string LocalizableFileName;

        Dictionary<string, BaseLocalizationEntry> dictionary;

        public LocalizationFile(string localizableFileName, string filePath, string language)
        {
            this.LocalizableFileName = localizableFileName;
            this.FilePath = filePath;
            this.Language = language;
        }

        public Dictionary<string, BaseLocalizationEntry> Dictionary
        {
            get => this.dictionary;
            set => this.dictionary = value;
        }

        public static LocalizationFile CreateForFile(string xmlFilePath, string language)
        {
            var fileName = Path.GetFileNameWithoutExtension(xmlFilePath);

            // For "mods/items.xml" and "en_us" this gives "mods/localization/items.en_us.txt".
            var path = Path.Combine(
                Path.Combine(Path.GetDirectoryName(xmlFilePath), "localization"),
                $"{fileName}.{language}.txt");
            return ParseFromPath(path);
        }

        public static LocalizationFile ParseFromPath(string path)
        {
            var localizationFileName = Path.GetFileNameWithoutExtension(path);

            // Splits at the last dot, so "items.en_us" gives the language "en_us" and the name
            // "items"; a name with no dot makes Remove(-1) throw.
            var splitIndex = localizationFileName.LastIndexOf('.');

            var language = localizationFileName.Substring(splitIndex + 1);

            return new LocalizationFile(
                localizationFileName.Remove(splitIndex),
                path,
                language);
        }
    }
}
