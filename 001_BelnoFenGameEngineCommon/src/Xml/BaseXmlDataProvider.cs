/*
 * Loads and indexes game XML data, and decides whether this load must be validated. Reload builds
 * a cache marker name from the file system's CRC and total size. If the marker exists, validation
 * is switched off. It then calls the subclass's ReloadData, indexes the objects by type and by a
 * sequential global ID, and logs a report. If a validated load had no errors or warnings, Reload
 * writes an empty marker file so the next load of the same data skips validation.
 */
namespace BelnoFen.GameEngine.Common.Xml
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects;
    using JetBrains.Annotations;

    public abstract class BaseXmlDataProvider
    {
        protected readonly XmlFilesProvider xmlFilesProvider;

        protected BaseXmlDataProvider(XmlFilesProvider xmlFilesProvider)
        {
            this.xmlFilesProvider = xmlFilesProvider;
        }

        [ItemNotNull]
        public IDictionary<uint, BaseXmlObject> AllObjects { get; protected set; }

        public bool IsLoadedWithoutErrors { get; private set; }

        [CanBeNull]
        public string LoadingErrorReport { get; private set; }

        [ItemNotNull]
        [NotNull]
        public Dictionary<Type, Dictionary<string, BaseXmlObject>> ObjectsByType { get; private set; }

        /// <summary>
        /// Gets provider's XML files provider.
        /// </summary>
        public XmlFilesProvider XmlFilesProvider => xmlFilesProvider;

        /// <exception cref="Exception"><i>Exception</i>.</exception>
        [ItemNotNull]
        [NotNull]
        public BaseXmlObject FindByXmlTypeId(uint id)
        {
            BaseXmlObject result;
            // Valid IDs run from 1 to the object count; 0 or anything larger throws.
            if (AllObjects.TryGetValue(id, out result))
            {
                return result;
            }

            throw new Exception("XmlObject unknown: ID=" + id);
        }

        protected void Reload()
        {
            var checksum = Global.FileSystemProvider.Crc;
            var totalSize = Global.FileSystemProvider.TotalSize;

            string cacheFilePath = null;

            // A zero CRC or size gives no cache key, so validation is always on for that load.
            if (checksum != 0
                && totalSize != 0)
            {
                // With a subclass named UnitsProvider, size 2048 and CRC 77, the name is
                // mods_validation_UnitsProvider_size2048_crc77.cache.
                cacheFilePath = Path.Combine(
                    Constants.CacheRootPath,
                    string.Format(
                        "mods_validation_{0}_size{1}_crc{2}.cache",
                        GetType().Name,
                        totalSize,
                        checksum));

                // An existing marker means this exact data set was validated cleanly before, so
                // validation is turned off for this load.
                Global.ValidateXmls = !File.Exists(cacheFilePath);
            }
            else
            {
                Global.ValidateXmls = true;
            }

            Global.Logger.Write(
                string.Format(
                    "Reloading XML data for {0}. Data validation is: {1}",
                    GetType().Name,
                    Global.ValidateXmls ? "enabled" : "disabled"),
                LogSeverity.Info);

            IList<string> parsingErrorsList;
            IList<string> parsingWarningsList;

            // The parsers read Global.ValidateXmls during this call, so it must be set before
            // ReloadData runs.
            var allObjects = ReloadData(out parsingErrorsList, out parsingWarningsList);

            // Warnings count as failure too, so a load with only warnings writes no cache marker.
            IsLoadedWithoutErrors = parsingErrorsList.Count == 0 && parsingWarningsList.Count == 0;

            // Must run before ReportResults, which iterates ObjectsByType.
            SetupIds(allObjects);

            ReportResults(parsingErrorsList, parsingWarningsList);

            // save cache if valid
            if (Global.ValidateXmls
                && IsLoadedWithoutErrors)
            {
                // Turns validation off after a clean validated load.
                Global.ValidateXmls = false;
                if (cacheFilePath != null
                    && !File.Exists(cacheFilePath))
                {
                    FileHelper.CreateDirectoryIfNotExists(Path.GetDirectoryName(cacheFilePath));
                    // The marker is an empty file; only its existence is checked.
                    File.Create(cacheFilePath).Close();
                }
            }
        }

        /// <summary>
        /// Reports the parsing results to the logger.
        /// </summary>
        private void ReportResults(
            IList<string> parsingErrorsList,
            IList<string> parsingWarningsList)
        {
            var success = parsingErrorsList.Count == 0 && parsingWarningsList.Count == 0;

            var stringBuilder = new StringBuilder();
            if (parsingErrorsList.Count > 0)
            {
                stringBuilder.AppendLine("Parsing errors:");
                for (var index = 0; index < parsingErrorsList.Count; index++)
                {
                    // Entries are numbered from 1, as in "*1) message".
                    stringBuilder.AppendLine(
                        string.Format(
                            "*{0}) {1}",
                            index + 1,
                            parsingErrorsList[index]));
                }
            }


            if (parsingWarningsList.Count > 0)
            {
                if (parsingErrorsList.Count > 0)
                {
                    stringBuilder.AppendLine();
                }

                stringBuilder.AppendLine("Parsing warnings:");
                for (var index = 0; index < parsingWarningsList.Count; index++)
                {
                    stringBuilder.AppendLine(
                        string.Format(
                            "*{0}) {1}",
                            index + 1,
                            parsingWarningsList[index]));
                }
            }

            // The heading reads "with errors" whenever there is any error, even if warnings are
            // also present.
            var log = new StringBuilder("Xml data loading result: ");
            log.AppendLine(
                success
                    ? "success"
                    : parsingErrorsList.Count > 0
                          ? "with errors"
                          : "with warnings");
            log.AppendLine("Loaded objects types:");

            foreach (var pair in ObjectsByType)
            {
                // The type name is lowercased, "xml" is removed and "s" added: XmlUnit becomes
                // "units".
                log.Append(
                    pair.Key.Name.ToLowerInvariant().Replace("xml", string.Empty) + "s")
                   .Append(": ")
                   .AppendLine(pair.Value.Count.ToString(CultureInfo.InvariantCulture));
            }

            if (!success)
            {
                log.AppendLine().AppendLine();
                log.AppendLine(stringBuilder.ToString());
            }

            // Null on success, so callers can use null to mean no problems.
            LoadingErrorReport = success ? null : log.ToString();

            Global.Logger.Write(
                log.ToString(),
                success
                    ? LogSeverity.Info
                    : LogSeverity.Error);
        }

        private void SetupIds([NotNull] List<BaseXmlObject> allObjects)
        {
            // The inner ToDictionary is case-sensitive and throws on a duplicate ID within one
            // type.
            ObjectsByType = allObjects.GroupBy(o => o.GetType())
                                      .ToDictionary(
                                          g => g.Key,
                                          g => g.ToDictionary(p => p.ID, p => p));

            AllObjects = new Dictionary<uint, BaseXmlObject>();
            // Global IDs start at 1 and follow the order of the list from ReloadData: the third
            // object gets 3. They stay the same only as long as that order does.
            uint currentGlobalID = 1;
            foreach (var xmlObject in allObjects)
            {
                xmlObject.XmlTypeId = new XmlTypeId(currentGlobalID, xmlObject);
                AllObjects.Add(currentGlobalID, xmlObject);
                currentGlobalID++;
            }
        }

        /// <summary>
        /// Subclasses return all parsed objects and fill both lists; Reload reads their Count, so
        /// they must not be null.
        /// </summary>
        protected abstract List<BaseXmlObject> ReloadData(out IList<string> err, out IList<string> warns);
    }
}
