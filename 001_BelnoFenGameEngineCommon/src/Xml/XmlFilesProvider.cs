/*
 * Reads every XML file in each subfolder of a virtual data path once, at construction, and keeps
 * the parsed documents in two case-insensitive maps: one per folder and one per file path.
 * Template files and files that fail to parse are left out, with parse failures logged, so lookups
 * only ever see documents that loaded. GetFile and GetFolder normalize their argument before
 * looking it up.
 */
namespace BelnoFen.GameEngine.Common.Xml
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;

    using System.Xml.Linq;

    public class XmlFilesProvider
    {
        private readonly Dictionary<string, XmlFile[]> dataFolders = new Dictionary<string, XmlFile[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, XmlFile> files = new Dictionary<string, XmlFile>(StringComparer.OrdinalIgnoreCase);

        public XmlFilesProvider(IFileSystemProvider fileSystem, string virtualDataPath)
        {
            foreach (string dataFolder in fileSystem.GetFolders(virtualDataPath))
            {
                // Only a null result aborts the whole constructor; an empty list gives the folder
                // an empty array.
                IList<VirtualFile> xmlFiles = fileSystem.GetFolder(dataFolder, ".xml");
                if (xmlFiles == null)
                {
                    throw new Exception("Data folder " + dataFolder + " is empty");
                }

                var xmlFilesData = new List<XmlFile>(xmlFiles.Count);

                foreach (var currentFile in xmlFiles)
                {
                    // Case-sensitive substring test on the file name, so "item_template.xml" is
                    // skipped but "Template.xml" is not.
                    if (currentFile.Name.Contains("template"))
                    {
                        continue; // this is a template - skipping
                    }

                    XDocument xmlDocument;
                    try
                    {
                        xmlDocument = ReadXmlFileUnsafe(fileSystem, currentFile);
                    }
                    catch (Exception exc)
                    {
                        // The file is logged and dropped while loading continues, so the folder
                        // array and the file map simply lack it.
                        Global.Logger.Write(
                            $"\"{currentFile.Path}\": xml parsing error:{Environment.NewLine}{exc.Message}",
                            LogSeverity.Error);
                        continue;
                    }

                    var xmlFile = new XmlFile(currentFile, xmlDocument);
                    xmlFilesData.Add(xmlFile);

                    // Keyed by the path as the provider reported it; a repeated path overwrites
                    // the earlier entry.
                    files[currentFile.Path] = xmlFile;
                }

                dataFolders[dataFolder] = xmlFilesData.ToArray();
            }
        }

        public string CurrentLanguage { get; set; }

        /// <summary>
        /// Exceptions from reading or parsing propagate to the caller; the constructor catches them
        /// per file.
        /// </summary>
        public static XDocument ReadXmlFileUnsafe(IFileSystemProvider fileSystem, VirtualFile file)
        {
            // Load and parse an XML file.
            XDocument xmlDocument;

            // The whole file is read into memory first; StreamReader then picks the encoding from
            // a byte order mark, defaulting to UTF-8.
            var buffer = fileSystem.LoadFileBinary(file.Path);

            using (var memoryStream = new MemoryStream(buffer))
            {
                using (var streamReader = new StreamReader(memoryStream))
                {
                    using (var reader = new XmlTextReader(streamReader))
                    {
                        // With no resolver, external DTDs and entities are not fetched. Line info
                        // is kept in the load below so XElementWrapper.XmlLineInfo can report
                        // positions.
                        reader.XmlResolver = null;

                        // Load the XmlDocument with the XmlReader.
                        xmlDocument = XDocument.Load(reader, LoadOptions.SetLineInfo);
                    }
                }
            }

            return xmlDocument;
        }

        public IList<XmlFile> GetAllFiles()
        {
            // Builds a new list from every folder on each call; its order follows the dictionary
            // and is not defined.
            return files.Values.ToList();
        }

        public XmlFile GetFile(string path)
        {
            path = NormalizePath(path);

            XmlFile result;
            // An unknown path gives null, whereas GetFolder throws for an unknown folder.
            return this.files.TryGetValue(path, out result) ? result : null;
        }

        public XmlFile[] GetFolder(string dataFolder)
        {
            dataFolder = NormalizePath(dataFolder);

            XmlFile[] xmlFilesData;
            if (!dataFolders.TryGetValue(dataFolder, out xmlFilesData))
            {
                throw new Exception("Unknown data folder: " + dataFolder);
            }

            return xmlFilesData;
        }

        private string NormalizePath(string path)
        {
            // Uses the global provider, not the one given to the constructor, so both must
            // normalize paths to the same form for lookups to hit the stored keys.
            return Global.FileSystemProvider.NormalizePath(path);
        }

        /// <summary>
        ///     Structure holding xml data.
        /// </summary>
        public class XmlFile
        {
            public readonly VirtualFile VirtualFile;
            public readonly XDocument XDocument;

            public XmlFile(VirtualFile virtualFile, XDocument xDocument)
            {
                VirtualFile = virtualFile;
                XDocument = xDocument;
            }
        }
    }
}
