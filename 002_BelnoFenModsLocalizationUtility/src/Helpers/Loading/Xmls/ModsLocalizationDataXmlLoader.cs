using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Localization.Entries;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.Extensions;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls
{
    public static class ModsLocalizationDataXmlLoader
    {
        public static List<FileLocalizationData> LoadUIData(string directoryPath, string[] availableLanguages)
        {
            // The text is appended without a separator, so directoryPath must already end in one.
            // UI files are then looked up in languages\localization, and only those whose name
            // starts with "ui." are taken.
            directoryPath += "languages\\";

            //load localization files
            var localizationFiles = Directory.GetFiles(directoryPath + "localization\\", "*.txt")
                                             .Where(f => Path.GetFileNameWithoutExtension(f).StartsWith("ui."))
                                             .Select(LocalizationFile.ParseFromPath)
                                             .ToArray();

            var fileDictionary = new List<FileLocalizationData>();

            var xmlFilePath = directoryPath + "ui.xml";
            // Forward slashes match the form LoadXmlsData uses for XML source paths; this ui.xml
            // path is only the source key of the virtual entry and is never read here.
            xmlFilePath = xmlFilePath.Replace("\\", "/");
            // ToDictionary throws if two UI files report the same language.
            var fileToDictionary = localizationFiles.ToDictionary(f => f.Language);
            var fileData = new FileLocalizationData(xmlFilePath, fileToDictionary, FileType.VirtualUI);
            fileDictionary.Add(fileData);
            // After this call every language in availableLanguages has a dictionary. The en_us
            // lookup below needs that, so en_us must exist on disk or be among availableLanguages.
            LocalizationLoader.LoadLocalization(availableLanguages, fileDictionary);

            //remove unused entries
            var enUsDictionary = fileData.LocalizationFilesDictionary["en_us"].Dictionary;
            // Other languages keep only keys that also exist in en_us; e.g. a translation with
            // keys a and b, checked against an en_us file holding only a, loses b.
            var otherFiles = fileData.LocalizationFilesDictionary.Where(p => p.Key != "en_us");
            foreach (var locFile in otherFiles)
            {
                // Keys are collected first and removed afterwards, because removing entries from a
                // Dictionary while enumerating its Keys throws.
                var unusedEntries = new List<string>();
                var dictionary = locFile.Value.Dictionary;
                foreach (var entry in dictionary.Keys)
                {
                    if (!enUsDictionary.ContainsKey(entry))
                    {
                        unusedEntries.Add(entry);
                    }
                }

                foreach (var entry in unusedEntries)
                {
                    dictionary.Remove(entry);
                }
            }

            //generate var names
            foreach (var filedata in fileDictionary)
            {
                foreach (var kvp in filedata.LocalizationFilesDictionary)
                {
                    foreach (var entry in kvp.Value.Dictionary)
                    {
                        filedata.Variables[entry.Key] = new XmlLocalizableVariable(entry.Key, 0, false, null);
                    }
                }
            }

            return fileDictionary;
        }

        public static List<FileLocalizationData> LoadXmlsData(string directoryPath, string[] availableLanguages)
        {
            // ignored directories
            var ignored = new[] {
                directoryPath + "languages",
                directoryPath + "topics",
                directoryPath + "scripts",
            };

            // load all possible localization files from directory
            var localizationFiles = DirectoryHelper.GetFiles(directoryPath, "*.txt", System.IO.SearchOption.AllDirectories)
                                             .Select(LocalizationFile.ParseFromPath)
                                             .ToArray();

            // Every .txt under the directory, including those in skipped directories, was parsed
            // above; only the ones matched to an XML below are used.
            var localizableFileDataArray = new List<FileLocalizationData>();

            // load all xml files inside the directory (and subdirectories)
            var xmls = DirectoryHelper.GetFiles(directoryPath, "*.xml", System.IO.SearchOption.AllDirectories)
                .Select(p => p.Replace("\\", "/"));
            foreach (var xmlFilePath in xmls)
            {
                var xmlFilePathDirectory = Path.GetDirectoryName(xmlFilePath);
                // Directories are matched by string prefix against directoryPath plus each ignored
                // name, so XMLs in their subdirectories are skipped as well.
                if (ignored.Any(ignore => xmlFilePathDirectory.StartsWith(ignore)))
                {
                    continue; // ignored directory
                }

                var xmlFilePathLocalizationDirectory = Path.Combine(xmlFilePathDirectory, "localization");
                var xmlFileWithoutExt = Path.GetFileNameWithoutExtension(xmlFilePath);
                // A translation file belongs to an XML when its LocalizableFileName equals the
                // XML's file name without extension and its path starts with the XML's own
                // localization folder. For example, items/gun.xml takes files under
                // items/localization whose LocalizableFileName is gun. The ordinal prefix also
                // matches deeper folders, and two matches for one language make ToDictionary
                // throw.
                var localizationFilesForXml = localizationFiles.Where(locFile => locFile.LocalizableFileName == xmlFileWithoutExt
                                                                          && locFile.FilePath.StartsWith(
                                                                              xmlFilePathLocalizationDirectory,
                                                                              StringComparison.Ordinal))
                                               .ToDictionary(l => l.Language);

                localizableFileDataArray.Add(new FileLocalizationData(xmlFilePath, localizationFilesForXml, FileType.XML));
            }

            // This must run before the parse loop, because that loop writes into the en_us
            // dictionary that LoadLocalization sets up.
            LocalizationLoader.LoadLocalization(availableLanguages, localizableFileDataArray);

            // parse content of the XMLs
            foreach (var localizableFileData in localizableFileDataArray)
            {
                // XmlLoader always records line info, which the IXmlLineInfo casts below rely on.
                var xRoot = XmlLoader.LoadDocumentFromFile(localizableFileData.SourceFilePath).Root;

                // search for all simple xml element like <title>some size</title> or <description></description>
                var simpleDescendants = xRoot.Descendants()
                                       .Where(d => !d.HasElements
                                                   && (d.Name.LocalName.Equals(
                                                           "title",
                                                           StringComparison.InvariantCultureIgnoreCase)
                                                       || d.Name.LocalName.Equals(
                                                           "description",
                                                           StringComparison.InvariantCultureIgnoreCase)
                                                       || d.Name.LocalName.Equals(
                                                           "text",
                                                           StringComparison.InvariantCultureIgnoreCase))
                                                   && !d.Value.Trim('\r', '\n', '\t').StartsWith("$"));

                // search also for variable elements like <title>$some_size</title>
                var variableDescendants = xRoot.Descendants()
                                             .Where(d => !d.HasElements
                                                         && d.Value.Trim('\r', '\n', '\t').StartsWith("$"));

                // The two queries are disjoint. The first takes leaf title, description and text
                // elements whose trimmed value does not start with "$", and the second takes any
                // leaf element whose value does. Trimming removes only CR, LF and tab, so spaces
                // before "$" make a value plain text. Descendants excludes the root, so every
                // element here has a parent.
                foreach (var descendant in simpleDescendants.Concat(variableDescendants))
                {
                    var value = descendant.Value.Trim('\r', '\n', '\t');
                    if (value.Length == 0)
                    {
                        continue; // skip empty values (e.g. empty <description></description>)
                    }

                    var line = ((IXmlLineInfo)descendant).LineNumber;

                    if (value.StartsWith("$"))
                    {
                        // The same "$" variable in several elements of one XML is one variable,
                        // at the line of its last element.
                        localizableFileData.Variables[value] = new XmlLocalizableVariable(value, line, false, null);
                    }
                    else
                    {
                        // Plain text first tries a dotted path key. When some ancestor's name
                        // repeats among its siblings, no unique path exists and a "$" name is
                        // generated instead.
                        var keyName = BuildSimpleXPath(descendant);
                        if (keyName != null)
                        {
                            // Path keys are stored with false and no XPath, whereas generated
                            // names get true and the element's absolute XPath.
                            localizableFileData.Variables.Add(
                                keyName,
                                new XmlLocalizableVariable(keyName, line, false, null));

                            // The XML text replaces any en_us text that was loaded from disk for
                            // this key.
                            localizableFileData.LocalizationFilesDictionary["en_us"]
                                               .Dictionary[keyName] = new LocalizationTextEntry(value);
                        }
                        else
                        {
                            ExtractXmlVariable(descendant, value, localizableFileData);
                        }
                    }
                }
            }

            return localizableFileDataArray;
        }

        /// <summary>
        /// Joins local names with dots, from just below the root down to the element; e.g.
        /// &lt;mod&gt;&lt;item&gt;&lt;title&gt; gives "item.title", and a title directly under the
        /// root gives just "title". Only ancestors are checked for uniqueness, comparing full
        /// XNames with their siblings, so the element itself may repeat.
        /// </summary>
        private static string BuildSimpleXPath(XElement xElement)
        {
            var str = new StringBuilder(xElement.Name.LocalName);

            var parent = xElement.Parent;
            // The loop stops when parent is the root, so the root's name never becomes part of the
            // key.
            while (parent.Parent != null)
            {
                // ensure there are no more same elements in parent level
                if (parent.Parent.Elements().Count(el => el.Name == parent.Name) > 1)
                {
                    // more than 1 parent element, I don't know how to generate unique key there
                    // so return null
                    return null;
                }

                str.Insert(0, parent.Name.LocalName + ".");
                parent = parent.Parent;
            }

            return str.ToString();
        }

        private static void ExtractXmlVariable(
            XElement xElement,
            string value,
            FileLocalizationData fileLocalizationData)
        {
            string variableName;

            // create key
            var id = xElement.Parent.Element("id");
            // The sibling "id" element, looked up without a namespace, names the variable when
            // present. Otherwise the element name and its text form the name; e.g. title "Big Gun"
            // gives "title_Big_Gun", which becomes "$title_big_gun".
            if (id != null)
            {
                // E.g. id "Big Gun" and element "title" give "Big_Gun_title", then "$big_gun_title"
                // after filtering, as uppercase letters are lower-cased.
                variableName = id.Value.Replace(" ", "_") + "_" + xElement.Name.LocalName;
            }
            else
            {
                variableName = xElement.Name.LocalName + "_" + value.Replace(" ", "_");
            }

            // Filtering runs before the "$" is prepended, since RemoveWrongChars would strip it.
            variableName = RemoveWrongChars(variableName);
            variableName = "$" + variableName;

            // add it
            var line = ((IXmlLineInfo)xElement).LineNumber;
            var absoluteXPath = xElement.GetAbsoluteXPath();
            fileLocalizationData.Variables.Add(
                variableName,
                new XmlLocalizableVariable(variableName, line, true, absoluteXPath));

            fileLocalizationData.LocalizationFilesDictionary["en_us"]
                                .Dictionary[variableName] = new LocalizationTextEntry(value);
        }

        /// <summary>
        /// Keeps only digits, underscore and ASCII letters, lower-cased, after turning "&amp;" into
        /// "and"; e.g. "A &amp; b" becomes "A and b" then "aandb".
        /// </summary>
        private static string RemoveWrongChars(string str)
        {
            str = str.Replace("&", "and").ToLowerInvariant();
            // The buffer always fits, because filtering can only shorten the string; ch counts the
            // characters kept.
            var chars = new char[str.Length];
            var ch = 0;
            foreach (var c in str)
            {
                // char.IsDigit also accepts non-ASCII Unicode decimal digits, while letters are
                // limited to a to z.
                if (char.IsDigit(c)
                    || c == '_' || 'a' <= c && c <= 'z')
                {
                    chars[ch++] = c;
                }
            }

            // Dropped characters can leave doubled underscores, which are merged here; e.g.
            // "title_Big_-_Gun" filters to "title_big__gun" and ends as "title_big_gun".
            return new string(chars, 0, ch).Replace("__", "_");
        }
    }
}
