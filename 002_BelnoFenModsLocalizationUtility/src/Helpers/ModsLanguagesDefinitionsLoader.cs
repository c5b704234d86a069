/*
 * Collects language codes from the XML files under the given directory's languages folder whose
 * names start with "language". Each code is read from the file's header id with the "language."
 * prefix removed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    public static class ModsLanguagesDefinitionsLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Load(string directoryPath)
        {
            // The caller's path must already end with a separator, because "languages\" is
            // appended directly.
            directoryPath += @"languages\";
            var result = new List<string>();

            foreach (var path in Directory.GetFiles(directoryPath, "*.xml", SearchOption.AllDirectories)
                                          .Select(p => p.Replace("\\", "/")))
            {
                if (!Path.GetFileNameWithoutExtension(path)
                         .StartsWith("language"))
                {
                    continue;
                }

                var root = XmlLoader.LoadDocumentFromFile(path, LoadOptions.None).Root;
                var languageCode = root.Element("header").Element("id").Value;
                // For example, an id of "language.de_de" yields "de_de".
                languageCode = languageCode.Substring("language.".Length);

                result.Add(languageCode);
            }

            return result.ToArray();
        }
    }
}
