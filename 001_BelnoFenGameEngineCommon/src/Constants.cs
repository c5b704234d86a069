/*
 * Holds the engine's fixed settings (network limits, buffer sizes, config file name) and three
 * runtime paths: a cache root built lazily from the game's name and version, and static and
 * dynamic data roots that must be assigned before anything reads them.
 */
namespace BelnoFen.GameEngine.Common
{
    using System;
    using System.IO;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;
    using JetBrains.Annotations;

    public static class Constants
    {
        /// <summary>
        /// Null until CacheRootPath is first read; after that it holds the computed path for the
        /// rest of the process.
        /// </summary>
        private static string cacheRootPath;

        public const string CompanyName = "ExampleStudio";

        public const string LogDateTimeFormat = "d.M.yy HH:mm:ss.ffff";

        public const string MasterServerHost = "masterserver.example";

        public const string MasterServerNetworkName = "MasterServer";

        public const ushort MasterServerPort = 4007;

        public const string ModsConfigFileName = "ModsConfig.xml";

        /// <summary>
        /// Maximum length of data packet from Master Server.
        /// </summary>
        public const uint MasterServerMaxDataPacketSize = 153600;

        public static string CacheRootPath
        {
            get
            {
                // The path is built and logged only on the first read; later reads return the
                // stored string.
                if (cacheRootPath != null)
                {
                    return cacheRootPath;
                }

                // Reading GameInfoProvider here runs its static constructor, which throws if no
                // game info class is found. With GameName "Demo" and VersionString "1.2", the
                // result is <temp>\<CompanyName>\Demo_v1.2.
                cacheRootPath = Path.Combine(
                    Path.Combine(Path.GetTempPath(), CompanyName),
                    GameInfoProvider.GameName + "_v" + GameInfoProvider.VersionString);

                Global.Logger.Write(
                    "Cache root path: " + cacheRootPath,
                    LogSeverity.Info);

                return cacheRootPath;
            }
        }

        /// <summary>
        /// Absolute path for dynamically loaded data
        /// (not existing in Just Game Engine but added by Mods
        /// or downloaded from server as dynamic content).
        /// </summary>
        /// <exception cref="Exception">DataPathDynamicAbsolute is not set</exception>
        [NotNull]
        public static string DataPathDynamicAbsolute
        {
            get
            {
                // The getter throws until a value is assigned, so code that reads it must run
                // after startup sets the path.
                if (dataPathDynamicAbsolute == null)
                {
                    throw new Exception(nameof(dataPathDynamicAbsolute) + " not set!");
                }

                return dataPathDynamicAbsolute;
            }

            set
            {
                dataPathDynamicAbsolute = value;
                // Assigning null clears the path and creates nothing; any non-null value has its
                // directory created at once.
                if (value != null)
                {
                    // create the cache data path
                    FileHelper.CreateDirectoryIfNotExists(value);
                }
            }
        }

        /// <summary>
        /// Absolute path for static data (as loaded from disk).
        /// </summary>
        /// <exception cref="Exception">DataPathStaticAbsolute is not set</exception>
        [NotNull]
        public static string DataPathStaticAbsolute
        {
            get
            {
                if (dataPathStaticAbsolute == null)
                {
                    throw new Exception(nameof(dataPathStaticAbsolute) + " not set!");
                }

                return dataPathStaticAbsolute;
            }

            set
            {
                // Unlike the dynamic path, no directory is created here.
                dataPathStaticAbsolute = value;
            }
        }

        /// <summary>
        /// Default game language.
        /// </summary>
        public static string DefaultLanguage = "en_us";

        public const int FileOperationsBufferSize = 128 * 1024;

        /// <summary>
        /// 64 * 1024 - 1 = 65535, the largest value a ushort can hold.
        /// </summary>
        public const uint NetworkBufferSize = 64 * 1024 - 1;
        /// <summary>
        /// ms
        /// </summary>
        public const int ConnectionRetryMilliseconds = 500;

        private static string dataPathDynamicAbsolute;

        private static string dataPathStaticAbsolute;
    }
}
