/*
 * Builds an in-memory catalog of core packages and mods from three folders, keyed both by
 * id-with-version and by bare id, and turns the saved mods config into the list of active mods.
 * Init must run first: it clears both dictionaries, loads each header, keeps the newest version
 * per name and then runs the external providers. GetModsFromConfig reads the config and resolves
 * each entry against the catalog or the disk. When an entry is missing or no core mod is found, it
 * calls RecoverOrRecreateModsConfig to rewrite the config and then retries exactly once. All state
 * is static and shared, and load problems are logged and collected in ModsCatalogLoadWarnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Primitives;
using BelnoFen.GameEngine.Common.Xml;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Common.Zip;
using static BelnoFen.GameEngine.Common.Logging.LoggerHelper;
using static BelnoFen.GameEngine.Common.Logging.LogSeverity;

namespace BelnoFen.GameEngine.Common.Mods
{
    public static class ModsCatalog
    {
        /// <summary>
        /// Keyed by id plus "_" plus version, e.g. "core_1.2"; holds every loaded version, and a
        /// later path with an id-with-version already present is ignored during the scan.
        /// </summary>
        public static readonly Dictionary<string, XmlModDescription> Catalog = new Dictionary<string, XmlModDescription>();

        /// <summary>
        /// Keyed by bare id; Init fills it with the highest version of each name, so a lookup by
        /// name gives the newest catalogued copy.
        /// </summary>
        public static readonly Dictionary<string, XmlModDescription> CatalogByName =
            new Dictionary<string, XmlModDescription>();

        /// <summary>
        /// Providers whose Update is called at the end of every Init; one that throws is logged and
        /// the rest still run.
        /// </summary>
        public static readonly IList<IExternalModProvider> ExternalModsProviders = new List<IExternalModProvider>(1);

        /// <summary>
        /// Messages from failed header loads and config repairs; this class only appends to it, so
        /// entries accumulate across Init calls.
        /// </summary>
        public static readonly List<string> ModsCatalogLoadWarnings = new List<string>();

        public const string ModHeaderXmlFileName = "header.xml";

        /// <summary>
        /// Adds without replacing: if the id-with-version or the bare id is already taken, the
        /// existing entry stays in that dictionary, so the two dictionaries can end up pointing at
        /// different objects.
        /// </summary>
        public static void AddExternalMod(XmlModDescription xmlModDescription)
        {
            var modIdWithVersion = xmlModDescription.ModIdWithVersion;
            if (!Catalog.ContainsKey(modIdWithVersion))
            {
                Catalog.Add(modIdWithVersion, xmlModDescription);
            }

            if (!CatalogByName.ContainsKey(xmlModDescription.Id))
            {
                CatalogByName.Add(xmlModDescription.Id, xmlModDescription);
            }
        }

        public static List<XmlModDescription> GetAvailableMods()
        {
            return Catalog.Values.ToList();
        }

        /// <summary>
        /// Returns the entries as stored, without checking them against the catalog; a missing or
        /// unparsable config gives an empty list.
        /// </summary>
        public static List<XmlModEntry> GetCurrentModsConfig()
        {
            var modsConfigAbsolutePath = PathHelper.ModsConfigFilePath;
            // parse mods config
            return ReadModsConfig(modsConfigAbsolutePath);
        }

        /// <summary>
        /// Resolves the saved config into descriptions filtered by modTypeFilter and returns the
        /// single core mod through coreMod. isRecursiveCall marks the one retry after a repair,
        /// where any remaining failure throws instead of recursing again.
        /// </summary>
        public static List<XmlModDescription> GetModsFromConfig(
            XmlModDescription.GameModType[] modTypeFilter,
            out XmlModDescription coreMod,
            bool writeToLog,
            bool isRecursiveCall = false)
        {
            var modsConfigAbsolutePath = PathHelper.ModsConfigFilePath;
            if (!File.Exists(modsConfigAbsolutePath))
            {
                Global.Logger.Write("Mods Config not located. Creating new one...",    Info);

                RecoverOrRecreateModsConfig(modsConfigAbsolutePath);

                // On the retry pass, a config that still doesn't exist after recreation is fatal.
                if (!File.Exists(modsConfigAbsolutePath))
                {
                    if (isRecursiveCall)
                    {
                        throw new Exception("Mods Config not located. Unable to create new Mods Config at: " + modsConfigAbsolutePath);
                    }
                }
            }

            var recoverRequired = false;
            coreMod = null;

            // parse mods config
            var modEntriesFromConfig = ReadModsConfig(modsConfigAbsolutePath);

            // calculate mods to include
            var modsToInclude = new List<XmlModDescription>();
            foreach (var modEntry in modEntriesFromConfig)
            {
                var modIdWithVersion = modEntry.ModId;
                // Steam and unpacked entries carry their own path, so their header is read from
                // disk rather than taken from the catalog.
                if (modEntry.IsUnpackedMod || modEntry.IsSteamMod)
                {
                    // mod comes from external provider
                    try
                    {
                        // modIdWithVersion is replaced by the id read from the header, which can
                        // differ from the id stored in the config.
                        var mod = LoadModDescription(modEntry.FullPath, false, out modIdWithVersion);
                        if (modEntry.IsUnpackedMod)
                        {
                            mod.IsCoremod = modEntry.IsUnpackedCoreMode;
                            if (mod.IsCoremod)
                            {
                                // A second core mod triggers a repair, as for plain entries below.
                                recoverRequired |= coreMod != null;
                                coreMod = mod;
                            }

                            // Unpacked mods overwrite the catalog entry with the fresh copy, so
                            // header edits in the folder are picked up on every call.
                            Catalog[modIdWithVersion] = mod;
                        }
                        else if (Catalog.TryGetValue(modIdWithVersion, out var existingMod))
                        {
                            // For Steam mods an already catalogued instance is preferred, so the
                            // object kept in the catalog is the one returned and given the Steam
                            // id.
                            mod = existingMod;
                        }

                        if (modEntry.IsSteamMod)
                        {
                            // Copying the id from the config is what makes the description's
                            // IsSteamMod true.
                            mod.SteamModId = modEntry.SteamModId;
                        }

                        modsToInclude.Add(mod);
                    }
                    catch (Exception ex)
                    {
                        Global.Logger.Write(
                            $"Error! {(modEntry.IsSteamMod ? "Steam mod" : "Unpacked mod")} mod {modEntry.FullPath} is unavailable or mod header cannot be parsed:{Environment.NewLine}{GetExceptionString(ex)}",
                            Info);

                        // A broken or missing external mod doesn't stop the loop; it only marks
                        // the config for repair.
                        recoverRequired = true;
                    }
                }
                else if (Catalog.TryGetValue(modIdWithVersion, out var mod))
                {
                    // Plain entries need an exact id-with-version match, e.g. config "core_1.2"
                    // does not match a catalogued "core_1.3" and goes to the warning branch
                    // instead.
                    if (mod.IsCoremod)
                    {
                        // Only the first core mod in config order is taken; any later one is
                        // reported and triggers a repair.
                        if (coreMod == null)
                        {
                            // add core mod
                            coreMod = mod;
                            modsToInclude.Add(coreMod);
                        }
                        else
                        {
                            Global.Logger.Write(
                                $"Error: cannot include core mod {modIdWithVersion} because core mod already included (only one allowed): ({coreMod})",
                                Info);
                            recoverRequired = true;
                        }
                    }
                    else
                    {
                        modsToInclude.AddIfNotContains(mod);
                    }
                }
                else
                {
                    Global.Logger.Write($"Warning: Mod with identifier {modIdWithVersion} is unavailable", Info);
                    recoverRequired = true;
                }
            }

            // A config with no core mod counts as broken even if every entry resolved, e.g. an
            // empty or unparsable config file.
            if (recoverRequired
                || coreMod == null)
            {
                if (isRecursiveCall)
                {
                    throw new Exception("Mods Config contains errors. Unable to recover Mods Config: " + modsConfigAbsolutePath);
                }

                if (coreMod == null)
                {
                    Global.Logger.Write("Core mod not located. Trying to recreate Mods Config...", Info);
                }
                else
                {
                    Global.Logger.Write("Mods Config contains errors. Trying to recreate Mods Config...", Info);
                }

                // Rewrites the config file from the catalog, and the retry rereads that file;
                // writeToLog is false there because the summary is logged below.
                RecoverOrRecreateModsConfig(modsConfigAbsolutePath);
                // try again
                modsToInclude = GetModsFromConfig(modTypeFilter, out coreMod, false, isRecursiveCall: true);
            }
            else
            {
                // The filter only narrows the returned list; coreMod is still set even if the
                // core's type is filtered out. On the recovery path the retry applies the filter
                // itself.
                modsToInclude = modsToInclude.Where(mod => modTypeFilter.Contains(mod.ModType)).ToList();
            }

            if (writeToLog)
            {
                Global.Logger.Write(
                    $"Mods config location: \"{modsConfigAbsolutePath}\"{Environment.NewLine}Active core/mods list: {Environment.NewLine}{modsToInclude.Select(m => $"  * {m.Id} - {m.ModType} v{m.Version} (from {(m.IsUnpackedMod ? "folder" : "file")} \"{m.Path}\")").GetJoinedString(Environment.NewLine)}",
                    Info);
            }

            return modsToInclude;
        }

        /// <summary>
        /// Rebuilds from scratch: anything added through AddExternalMod is dropped from both
        /// dictionaries before the scan, and UpdateExternalMods runs the providers afterwards.
        /// </summary>
        public static void Init(string coreFilesFolder, string modsFolderAtStaticData, string modsFolderAtDynamicData)
        {
            Catalog.Clear();
            CatalogByName.Clear();

            // The secondary folder is created so later scans and saves into it have a target.
            FileHelper.CreateDirectoryIfNotExists(modsFolderAtDynamicData);

            Global.Logger.Write(
                $"Mods catalog info (known mods locations):{Environment.NewLine}Core folder: \"{coreFilesFolder}\"{Environment.NewLine}Mods folder (primary): \"{modsFolderAtStaticData}\"{Environment.NewLine}Mods folder (secondary): \"{modsFolderAtDynamicData}\"",
                Info);

            // Cores are .cpk files and header-bearing subfolders of the core folder. Mods are .dpk
            // files of the core folder, .mpk files of the two mod folders, and header-bearing
            // subfolders of all three.
            var coresPaths = GetCoresPaths(coreFilesFolder);
            var modsPaths = GetModsPaths(coreFilesFolder, onlyDpk: true)
                .Concat(GetModsPaths(modsFolderAtStaticData))
                .Concat(GetModsPaths(modsFolderAtDynamicData))
                .ToList();

            // add cores
            foreach (var path in coresPaths)
            {
                // Cores go in first, so they win any id clash with a mod. Only .cpk files are
                // flagged as core, so a header folder in the core folder enters here as non-core,
                // and its second sighting in the mods pass is logged as a duplicate.
                AddModToCatalog(path, path.EndsWith(".cpk", StringComparison.OrdinalIgnoreCase));
            }

            // add mods
            foreach (var path in modsPaths)
            {
                AddModToCatalog(path, isCoremod: false);
            }

            // Keeps the highest version per name, e.g. keys "core_1.0" and "core_1.1" both parse
            // to "core", and the 1.1 description is stored.
            foreach (var item in Catalog)
            {
                var mod = item.Value;
                ParseModNameAndVersion(item.Key, out var modName, out _);
                if (modName == null)
                {
                    continue;
                }

                var modVersion = mod.Version;
                if (!CatalogByName.ContainsKey(modName)
                    || CatalogByName[modName].Version < modVersion)
                {
                    CatalogByName[modName] = mod;
                }
            }

            // Providers run after the local scan and name index are complete.
            UpdateExternalMods();

            // list available cores and mods
            Global.Logger.Write(
                "Mods catalog initialzed. Available files:"
                + Environment.NewLine
                + Catalog.Keys.GetJoinedString(", "),
                Info);
        }

        // reset mod catalog (useful for unit tests)
        public static void Init()
        {
            Init(
                PathHelper.CoreFolderPath,
                PathHelper.ModsFolderPathAtStaticData,
                PathHelper.ModsFolderPathAtDynamicData);
        }

        /// <summary>
        /// Any path that isn't an existing directory is treated as a zip archive. Every failure,
        /// including a header missing a required element, is rethrown as ModLoadingException
        /// carrying the path.
        /// </summary>
        public static XmlModDescription LoadModDescription(
            string path,
            bool isCoremod,
            out string modIDwithVersion)
        {
            try
            {
                XDocument el;
                bool isUnpackedMod;
                if (Directory.Exists(path))
                {
                    isUnpackedMod = true;
                    el = LoadModDescriptionXDocFromFolder(path);
                }
                else
                {
                    isUnpackedMod = false;
                    el = LoadModDescriptionXDocFromZipFile(path);
                }

                var mod = new XmlModDescription(path, el.Root, isCoremod, isUnpackedMod);
                modIDwithVersion = mod.ModIdWithVersion;
                return mod;
            }
            catch (Exception ex)
            {
                throw new ModLoadingException(path, ex);
            }
        }

        /// <summary>
        /// Splits at the last underscore, so "my_mod_1.2" gives name "my_mod" and version 1.2.
        /// Without an underscore the whole string is the name, and an unparsable suffix yields the
        /// default version.
        /// </summary>
        public static void ParseModNameAndVersion(string modFullId, out string modName, out AppVersion modVersion)
        {
            var underscorePosition = modFullId.LastIndexOf("_");
            if (underscorePosition == -1)
            {
                modName = modFullId;
                modVersion = default;
                return;
            }

            modName = modFullId.Substring(0, underscorePosition);
            try
            {
                var versionString = modFullId.Substring(underscorePosition + 1);
                modVersion = AppVersion.Parse(versionString);
            }
            catch (Exception)
            {
                modVersion = default;
            }
        }

        /// <summary>
        /// Builds a corrected entry list from the current config and the catalog, then saves it
        /// without re-running Init. Steam entries survive only if their file exists and unpacked
        /// ones only if their folder exists. Plain entries are swapped for the newest catalogued
        /// version of the same name.
        /// </summary>
        public static void RecoverOrRecreateModsConfig(string modsConfigAbsolutePath)
        {
            XmlModDescription coreMod = null;
            var modsToInclude = new List<XmlModEntry>();

            foreach (var obsoleteMod in ReadModsConfig(modsConfigAbsolutePath))
            {
                // Steam entries are kept exactly as stored, with no catalog lookup.
                if (obsoleteMod.IsSteamMod)
                {
                    if (File.Exists(obsoleteMod.FullPath))
                    {
                        modsToInclude.Add(obsoleteMod);
                    }

                    continue;
                }

                if (obsoleteMod.IsUnpackedMod)
                {
                    if (Directory.Exists(obsoleteMod.FullPath))
                    {
                        modsToInclude.Add(obsoleteMod);
                        // The first unpacked core entry becomes the core mod, with its description
                        // read from its folder, as the catalog may not hold it by the config's id.
                        if (obsoleteMod.IsUnpackedCoreMode)
                        {
                            if (coreMod != null)
                            {
                                AddWarning(
                                    "Extra Core Mod will be removed from Mods Config (only one Core Mod allowed): "
                                    + obsoleteMod.ModId);
                                modsToInclude.Remove(obsoleteMod);
                            }
                            else
                            {
                                coreMod = LoadModDescription(obsoleteMod.FullPath, true, out _);
                            }
                            continue;
                        }
                    }

                    continue;
                }

                var modFullId = obsoleteMod.ModId;
                // Plain entries are matched by name only, so a stale version is replaced by
                // whatever CatalogByName holds for that name.
                ParseModNameAndVersion(modFullId, out var modName, out var _);
                if (modName == null)
                {
                    continue;
                }

                var mod = CatalogByName.Find(modName);
                if (mod != null)
                {
                    var replacementModIdWithVersion = mod.ModIdWithVersion;
                    if (mod.IsCoremod)
                    {
                        // Only the first core mod resolved this way is kept; later ones are left
                        // out of the list with a warning.
                        if (coreMod != null)
                        {
                            AddWarning(
                                $"Extra Core Mod will be removed from Mods Config (only one Core Mod allowed): {modFullId}");
                            continue;
                        }

                        coreMod = mod;
                    }

                    modsToInclude.Add(mod.ModEntry);

                    // Warns when the version changed, e.g. "core_1.0" -> "core_1.1".
                    if (modFullId != replacementModIdWithVersion)
                    {
                        AddWarning(
                            string.Format(
                                "Mod was not found and will be replaced in Mods Config with another version: {0} -> {1}",
                                modFullId,
                                replacementModIdWithVersion));
                    }
                }
                else
                {
                    AddWarning("Mod was not found and will be removed from Mods Config: " + modFullId);
                }
            }

            // With no usable core in the old config, the newest catalogued core is chosen; with no
            // core in the catalog at all, no config can be written and this throws.
            if (coreMod == null)
            {
                // use newest core mod
                coreMod = Catalog.Values
                                 .Where(el => el.IsCoremod)
                                 .OrderByDescending(m => m.Version)
                                 .FirstOrDefault();
                if (coreMod == null)
                {
                    throw new Exception(
                        "There is no core mod available! Unable to create new Mods Config at: "
                        + modsConfigAbsolutePath);
                }

                // include it as first mod
                modsToInclude.Insert(0, coreMod.ModEntry);

                // A count of 1 means nothing else survived, as on a first run with no config. Then
                // every non-core mod whose path lies under the core's directory is added, e.g.
                // .dpk expansions next to a .cpk.
                if (modsToInclude.Count == 1)
                {
                    // first run, include all the other mods from the core's folder
                    var coreModRootPath = Path.GetDirectoryName(coreMod.Path);
                    modsToInclude.AddRange(Catalog.Values
                                                  .Where(el => !el.IsCoremod
                                                               && el.Path.StartsWith(
                                                                   coreModRootPath,
                                                                   StringComparison.Ordinal))
                                                  .Select(extraMod => extraMod.ModEntry));
                }
            }

            // autoInitAfterSave is false because the catalog is already current; GetModsFromConfig
            // rereads the saved file itself.
            SetModsConfig(modsToInclude, false);
        }

        /// <summary>
        /// Removes by key from both dictionaries; if CatalogByName holds another version under the
        /// same id, that entry is removed too.
        /// </summary>
        public static void RemoveExternalMod(XmlModDescription xmlModDescription)
        {
            Catalog.RemoveIfContains(xmlModDescription.ModIdWithVersion);
            CatalogByName.RemoveIfContains(xmlModDescription.Id);
        }

        /// <summary>
        /// Each entry writes its own element kind under a "mods" root. The file always goes to
        /// PathHelper.ModsConfigFilePath, and with autoInitAfterSave the whole catalog is rebuilt
        /// afterwards.
        /// </summary>
        public static void SetModsConfig(List<XmlModEntry> mods, bool autoInitAfterSave = true)
        {
            var elementsToSave = new XElement("mods");
            foreach (var mod in mods)
            {
                elementsToSave.Add(mod.ToXml());
            }

            var xml = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                elementsToSave);

            // save
            var modsConfigAbsolutePath = PathHelper.ModsConfigFilePath;
            xml.Save(modsConfigAbsolutePath);

            Global.Logger.Write("Mods config saved to: " + modsConfigAbsolutePath, Info);

            if (autoInitAfterSave)
            {
                Init();
            }
        }

        /// <summary>
        /// Load failures become warnings rather than exceptions, so one broken package doesn't stop
        /// the scan; the first path with a given id-with-version wins.
        /// </summary>
        private static void AddModToCatalog(string path, bool isCoremod)
        {
            try
            {
                var mod = LoadModDescription(path, isCoremod, out var modIDwithVersion);

                if (Catalog.ContainsKey(modIDwithVersion))
                {
                    Global.Logger.Write(
                        "Mod " + modIDwithVersion + " already present in mods folder under a different name. Ignoring...",
                        Info);
                    return;
                }

                Catalog.Add(modIDwithVersion, mod);
            }
            catch (Exception ex)
            {
                AddWarning(ex.Message);
            }
        }

        private static void AddWarning(string message)
        {
            Global.Logger.Write(message, Info);
            ModsCatalogLoadWarnings.Add(message);
        }

        /// <summary>
        /// Returns .cpk files plus subfolders that directly contain header.xml; a missing folder
        /// gives an empty list.
        /// </summary>
        private static List<string> GetCoresPaths(string path)
        {
            if (!Directory.Exists(path))
            {
                return new List<string>(0);
            }

            return Directory.GetFiles(path)
                            .Where(f => f.EndsWith(".cpk"))
                            .Concat(Directory.GetDirectories(path)
                                             .Where(d => Directory.GetFiles(d)
                                                                  .Any(f => Path.GetFileName(f)
                                                                                .Equals(
                                                                                    ModHeaderXmlFileName,
                                                                                    StringComparison.Ordinal))))
                            .ToList();
        }

        /// <summary>
        /// onlyDpk selects .dpk files instead of .mpk files; header-bearing subfolders are included
        /// either way.
        /// </summary>
        private static IEnumerable<string> GetModsPaths(string path, bool onlyDpk = false)
        {
            if (!Directory.Exists(path))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetFiles(path)
                            .Where(f => (onlyDpk && f.EndsWith(".dpk")) || (!onlyDpk && f.EndsWith(".mpk")))
                            .Concat(Directory.GetDirectories(path)
                                             .Where(d => Directory.GetFiles(d)
                                                                  .Any(f => Path.GetFileName(f)
                                                                                .Equals(
                                                                                    ModHeaderXmlFileName,
                                                                                    StringComparison.Ordinal))));
        }

        private static XDocument LoadModDescriptionXDocFromFolder(string path)
        {
            var xmlFilePath = Path.Combine(path, ModHeaderXmlFileName);
            if (!File.Exists(xmlFilePath))
            {
                throw new Exception($"{ModHeaderXmlFileName} not found at {path}");
            }

            return XDocument.Load(xmlFilePath);
        }

        /// <summary>
        /// The header must be an archive entry whose key is exactly header.xml. Its bytes are read
        /// up to the entry's declared size and decoded as UTF-8 with any BOM dropped.
        /// </summary>
        private static XDocument LoadModDescriptionXDocFromZipFile(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var zipFile = ZipArchive.Open(fs))
            {
                var entry = zipFile.Entries
                                   .FirstOrDefault(e => e.Key == ModHeaderXmlFileName);

                if (entry == null)
                {
                    throw new Exception($"{ModHeaderXmlFileName} not found at {path}");
                }

                using (var entryStream = entry.OpenEntryStream())
                {
                    // read the contents
                    var contents = entryStream.ReadAllBytes((int)entry.Size);
                    return XDocument.Parse(contents.GetUtf8StringWithoutBOM());
                }
            }
        }

        /// <summary>
        /// Each child element of the root becomes one entry, in file order. A missing file or any
        /// parse error, including one bad entry, gives an empty list, which GetModsFromConfig then
        /// treats as needing recovery.
        /// </summary>
        private static List<XmlModEntry> ReadModsConfig(string path)
        {
            if (!File.Exists(path))
            {
                return new List<XmlModEntry>(0);
            }

            try
            {
                return XDocument.Parse(File.ReadAllBytes(path).GetUtf8StringWithoutBOM())
                                .Root.Elements()
                                .Select(mod => new XmlModEntry(mod))
                                .ToList();
            }
            catch (Exception)
            {
                // parser error - reset mods' configuration
                return new List<XmlModEntry>(0);
            }
        }

        /// <summary>
        /// Each provider runs in its own try block, so one failure doesn't stop the rest.
        /// </summary>
        private static void UpdateExternalMods()
        {
            foreach (var externalModProvider in ExternalModsProviders)
            {
                try
                {
                    externalModProvider.Update();
                }
                catch (Exception ex)
                {
                    Global.Logger.WriteException(
                        ex,
                        "Unable to update external mods provider " + externalModProvider.GetType());
                }
            }
        }
    }
}
