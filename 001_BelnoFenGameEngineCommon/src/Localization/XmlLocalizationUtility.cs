/*
 * Applies translations to the in-memory XML documents of an XmlFilesProvider. For each XML file it
 * gathers a dictionary from .<language>.txt files named after that file, base languages first and
 * the current language last, and passes it to LocalizeXDocument. Keys beginning with '$' are
 * variables, replaced in all leaf elements whose text is them; any other key is a dot-separated
 * path turned into XPath under the root. After each file, leaf elements that still contain '$' are
 * reported, and at the end the provider's CurrentLanguage is set.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Localization.Entries;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;
    using BelnoFen.GameEngine.Common.Xml;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization;

    public static class XmlLocalizationUtility
    {
        public static void LocalizeXmls(
            XmlLanguageDefinition languageDefinition,
            IFileSystemProvider fileSystemProvider,
            XmlFilesProvider xmlFilesProvider,
            string[] ignoreExtraVariablesInFolders,
            out uint totalLocalizedFiles)
        {
            // Counts only the XML files that had at least one translation entry.
            totalLocalizedFiles = 0;
            var currentLanguage = languageDefinition.LanguageID;

            // One dictionary is reused for every file and cleared after each localized file; a
            // file with no entries leaves it empty, so nothing carries over to the next file.
            var dictionary = new Dictionary<string, BaseLocalizationEntry>();

            using (new DebugStopwatchSection("localize xmls"))
            {
                foreach (var file in xmlFilesProvider.GetAllFiles())
                {
                    var path = file.VirtualFile.Path;
                    // Folder path with its trailing separator, used both to find the matching .txt
                    // files and to test against ignoreExtraVariablesInFolders.
                    var xmlFolderPath = path.Remove(path.Length - file.VirtualFile.Name.Length);

                    // need to fill dictionary with base language keys & values first
                    if (languageDefinition.BaseLanguages != null)
                    {
                        foreach (var baseLanguage in languageDefinition.BaseLanguages)
                        {
                            LoadLocalizationIfAvailable(fileSystemProvider, file, baseLanguage, xmlFolderPath, dictionary);
                        }
                    }
                    
                    LoadLocalizationIfAvailable(fileSystemProvider, file, currentLanguage, xmlFolderPath, dictionary);

                    if (dictionary.Count == 0)
                    {
                        continue;
                    }

                    // Folders whose path starts with an entry in ignoreExtraVariablesInFolders
                    // suppress the warning about variables defined in the .txt but not used in the
                    // XML.
                    var notifyAboutExtraVariables = !ignoreExtraVariablesInFolders.Any(xmlFolderPath.StartsWith);
                    LocalizeXDocument(
                        file,
                        dictionary,
                        notifyAboutExtraVariables);
                    dictionary.Clear();
                    totalLocalizedFiles++;
                }
            }

            // Set only after all files are processed, and records which language the XML documents
            // now hold.
            xmlFilesProvider.CurrentLanguage = currentLanguage;
        }

        private static void LoadLocalizationIfAvailable(
            IFileSystemProvider fileSystemProvider,
            XmlFilesProvider.XmlFile xmlFile,
            string languageID,
            string xmlFolderPath,
            Dictionary<string, BaseLocalizationEntry> resultDictionary)
        {
            // XML 'units.xml' with language 'fr' looks for 'units.fr.txt' beside it, then in
            // 'localization/'.
            var localizationFileName = xmlFile.VirtualFile.NameWithoutExtension + "." + languageID + ".txt";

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

        private static bool LocalizeVariable(
            XElement root,
            string expression,
            BaseLocalizationEntry localizationEntry)
        {
            // Candidates are leaf elements whose text, trimmed as below, is the variable, so
            // "$name" does not hit "$name_long". A text entry replaces the element's whole value,
            // and every candidate is changed.
            var sl = root.Descendants().Where(d => !d.HasElements && d.Value.Trim('\r', '\n', '\t') == expression).ToList();
            foreach (var element in sl)
            {
                if (localizationEntry is LocalizationTextEntry)
                {
                    element.Value = localizationEntry.Text;
                    continue;
                }

                var textEntry = localizationEntry as LocalizationTextCollectionEntry;
                if (textEntry != null)
                {
                    // For a collection the element's text is cleared and each variant becomes a
                    // <localized> child element, so two variants give two children.
                    element.SetValue(string.Empty);
                    element.Add(
                        textEntry.TextEntries.Select(
                            text => new XElement("localized", text)));

                    continue;
                }

                throw new Exception("Unknown LocalizationEntry type: " + localizationEntry.GetType());
            }

            return sl.Count > 0;
        }

        private static void LocalizeXDocument(
            XmlFilesProvider.XmlFile file,
            Dictionary<string, BaseLocalizationEntry> dictionary,
            bool notifyAboutExtraVariables)
        {
            var root = file.XDocument.Root;

            foreach (var pair in dictionary)
            {
                var expression = pair.Key;
                var localizationEntry = pair.Value;

                // Ordinal test; keys starting with '$' are variables and never reach the XPath
                // branch.
                if (expression.StartsWith("$", StringComparison.Ordinal))
                {
                    if (!LocalizeVariable(root, expression, localizationEntry)
                        && notifyAboutExtraVariables)
                    {
                        Log("The variable from localization file is not used", expression, file, LogSeverity.Warning);
                    }

                    continue;
                }

                LocalizeXPath(file, root, expression, localizationEntry);
            }

            // process undeclared variables
            var sl = root.Descendants().Where(d => !d.HasElements && d.Value.Contains("$"));
            foreach (var element in sl)
            {
                // Only leading and trailing CR, LF and tab characters are trimmed, for the log
                // message.
                var expression = element.Value.Trim('\r', '\n', '\t');
                Log("Undeclared in localization file variable found at line " + ((IXmlLineInfo)element).LineNumber,
                    expression,
                    file);
            }
        }

        /// <summary>
        /// Localizes entry, located by XPath, using dictionary.
        /// </summary>
        /// <param name="file">File.</param>
        /// <param name="root">Parent node</param>
        /// <param name="expression">XPath to element which value is to be localized.</param>
        private static void LocalizeXPath(
            XmlFilesProvider.XmlFile file,
            XElement root,
            string expression,
            BaseLocalizationEntry localizationEntry)
        {
            // 'units.archer.name' becomes 'units/archer/name' and is evaluated relative to the
            // root, so the first segment names a child of the root; XPathSelectElement returns the
            // first matching element.
            var expressionXPathStyle = expression.Replace('.', '/');

            var xpathResult = root.XPathSelectElement(expressionXPathStyle);
            if (xpathResult == null)
            {
                Log("Not found element to localize - wrong path?", expression, file, LogSeverity.Warning);
                return;
            }

            // Setting Value on an element with children would replace those children, so such
            // elements are only logged.
            if (xpathResult.HasElements)
            {
                Log("Unable to localize element - it contains sub-elements", expression, file);
                Global.Logger.Write(
                    string.Format(
                        " {0} at file {1}",
                        expressionXPathStyle,
                        file.VirtualFile),
                    LogSeverity.Error);
                return;
            }

            var textEntry = localizationEntry as LocalizationTextEntry;
            if (textEntry != null)
            {
                xpathResult.Value = textEntry.EntryText;
                return;
            }

            if (localizationEntry is LocalizationTextCollectionEntry)
            {
                // a text collection cannot be applied to an element located by XPath
                Log("Cannot use collection for XML entry localization. Please use variable there", expression, file);
                return;
            }

            throw new Exception("Unknown LocalizationEntry type: " + localizationEntry.GetType());
        }

        private static void Log(
            string message,
            string expression,
            XmlFilesProvider.XmlFile file,
            LogSeverity logSeverity = LogSeverity.Error)
        {
            // Writes the message, then on a new line the expression and the file, indented by
            // three spaces.
            Global.Logger.Write(
                string.Format(
                    "{0}{3}   {1} at file {2}",
                    message,
                    expression,
                    file.VirtualFile,
                    Environment.NewLine),
                logSeverity);
        }
    }
}
