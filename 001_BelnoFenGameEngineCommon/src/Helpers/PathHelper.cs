/*
 * Builds absolute paths for static game data, per-user dynamic data, mods and screenshots,
 * choosing per-user base folders by the operating system that OSHelper reports. Every path ends in
 * GetFullPathCrossplatform, which on Unix and macOS expands a leading tilde from HOME and turns
 * backslashes into forward slashes before resolving the full path. The Old and Old2 members keep
 * alternative base-folder rules next to the current ones, so each yields its own dynamic data
 * location. Screenshot lookup creates its folder on demand and falls back to the dynamic data
 * folder on any failure.
 */
using System;
using System.IO;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// Folder name used under dynamic data wherever the Pictures-based screenshots folder is
        /// not used.
        /// </summary>
        private const string DefaultScreenshotsFolderName = "Screenshots";

        /// <summary>
        /// This path is the base directory for all files including read-only static data files or static localization
        /// resources.
        /// </summary>
        public static string CoreFolderPath =>
            GetAbsolutePathAtStaticData("Core").Replace(Path.AltDirectorySeparatorChar,
                                                        Path.DirectorySeparatorChar);

        /// <summary>
        /// The executable directory is the directory where game and editor are contained in.
        /// </summary>
        public static string CurrentDirectory
        {
            get
            {
                // A null or empty AppDomain base directory falls back to the process working
                // directory; either way the result is made absolute.
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    baseDirectory = Environment.CurrentDirectory;
                }

                return GetFullPathCrossplatform(baseDirectory);
            }
        }

        public static string DefaultBaseDynamicDataPath
        {
            get
            {
                // The macOS and Unix values keep a literal tilde and only become real paths after
                // GetFullPathCrossplatform, as GeneratePathToDynamicData applies; an Other
                // operating system shares the Windows branch and gets the Personal special folder.
                string personalFolder;
                if (OSHelper.IsMacOSX)
                {
                    personalFolder = "~/Library/Application Support";
                }
                else if (OSHelper.IsUnix)
                {
                    personalFolder = "~/.config";
                }
                else
                {
                    personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                return personalFolder;
            }
        }

        public static string DefaultBaseDynamicDataPathOld
        {
            get
            {
                // Windows uses the local application data folder; elsewhere the Personal folder
                // gets a Documents suffix unless it already ends with it, so /home/u becomes
                // /home/u/Documents.
                if (OSHelper.IsWindows)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                else
                {
                    // re-compute "Documents" folder (at least for cross-platform compatibility)
                    var result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (!result.EndsWith("Documents"))
                    {
                        result = Path.Combine(result, "Documents");
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Was used to generate path based on CSIDL_PERSONAL path.
        /// </summary>
        public static string DefaultBaseDynamicDataPathOld2
        {
            get
            {
                // Here the Documents suffix rule applies on Windows instead, and every other
                // system gets exactly DefaultBaseDynamicDataPath.
                if (OSHelper.IsWindows)
                {
                    // re-compute "Documents" folder (at least for cross-platform compatibility)
                    var result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (!result.EndsWith("Documents"))
                    {
                        result = Path.Combine(result, "Documents");
                    }

                    return result;
                }
                else
                {
                    return DefaultBaseDynamicDataPath;
                }
            }
        }

        public static string ModsConfigFilePath => GetAbsolutePathAtDynamicData("ModsConfig.xml");

        /// <summary>
        /// Replacing the alternate separator with the primary one turns forward slashes into
        /// backslashes on Windows; on Unix both characters are '/', so nothing changes.
        /// </summary>
        public static string ModsFolderPathAtDynamicData =>
            GetAbsolutePathAtDynamicData("Mods").Replace(Path.AltDirectorySeparatorChar,
                                                         Path.DirectorySeparatorChar);

        public static string ModsFolderPathAtStaticData =>
            GetAbsolutePathAtStaticData("Mods").Replace(Path.AltDirectorySeparatorChar,
                                                        Path.DirectorySeparatorChar);

        public static string ScreenshotsFolder
        {
            get
            {
                // On Windows the screenshots folder is always the Screenshots folder inside
                // dynamic data, and it is not created here.
                if (OSHelper.IsWindows)
                {
                    return GetAbsolutePathAtDynamicData(DefaultScreenshotsFolderName);
                }

                // on Linux and macOS we will use the screenshots folder in the user's home account directory
                var pictures = "~/Pictures";
                // With HOME=/home/u this yields /home/u/Pictures.
                pictures = GetFullPathCrossplatform(pictures);

                try
                {
                    if (!Directory.Exists(pictures))
                    {
                        // the user does not have the Pictures folder
                        return GetAbsolutePathAtDynamicData(DefaultScreenshotsFolderName);
                    }

                    // Only the Pictures folder is checked for existence; the game-specific
                    // subfolder inside it is created when missing.
                    pictures = Path.Combine(pictures, GameInfoProvider.GameName + " Screenshots");
                    FileHelper.CreateDirectoryIfNotExists(pictures);
                    return pictures;
                }
                catch (Exception e)
                {
                    // Failures from the existence check or from creating the folder are logged and
                    // the dynamic data Screenshots folder is returned instead, so this part of the
                    // getter does not throw.
                    Global.Logger.WriteException(e, "Cannot create screenshots directory at: " + pictures);
                    return GetAbsolutePathAtDynamicData(DefaultScreenshotsFolderName);
                }
            }
        }

        public static string ScreenshotsFolderOld => GetAbsolutePathAtDynamicData(DefaultScreenshotsFolderName);

        public static string GeneratePathToDynamicData()
        {
            // The game folder sits under a JalreVan folder inside the expanded base path; on Unix
            // with HOME=/home/u this gives /home/u/.config/JalreVan/<GameName>.
            return Path.Combine(GetFullPathCrossplatform(DefaultBaseDynamicDataPath),
                                Path.Combine("JalreVan", GameInfoProvider.GameName));
        }

        public static string GeneratePathToDynamicDataOld()
        {
            // Same JalreVan and game-name layout on top of the Old base path.
            return Path.Combine(GetFullPathCrossplatform(DefaultBaseDynamicDataPathOld),
                                Path.Combine("JalreVan", GameInfoProvider.GameName));
        }

        public static string GeneratePathToDynamicDataOld2()
        {
            // Old2 can differ from the current layout only on Windows, where it may add Documents
            // to the Personal folder.
            return Path.Combine(GetFullPathCrossplatform(DefaultBaseDynamicDataPathOld2),
                                Path.Combine("JalreVan", GameInfoProvider.GameName));
        }

        /// <summary>
        /// Gets absolute path (relative to current directory).
        /// Converts the path to operating system specific format (for example, forward slashes on Linux).
        /// Returns the absolute path.
        /// </summary>
        /// <param name="localPath">The path to folder or file relative to current directory</param>
        /// <returns>The absolute path</returns>
        public static string GetAbsolutePathAtCurrentDirectory(string localPath)
        {
            // Path.Combine returns localPath unchanged when it is already rooted, so an absolute
            // argument ignores the base folder; the same holds for the two methods below.
            return GetFullPathCrossplatform(Path.Combine(CurrentDirectory, localPath));
        }

        /// <summary>
        /// Gets absolute path (relative to dynamic data folder).
        /// Converts the path to operating system specific format (for example, forward slashes on Linux).
        /// Returns the absolute path.
        /// </summary>
        /// <param name="localPath">The path to folder or file relative to dynamic data</param>
        /// <returns>The absolute path</returns>
        public static string GetAbsolutePathAtDynamicData(string localPath)
        {
            // Backslashes in the dynamic-data root or in localPath become forward slashes on Unix
            // and macOS in the final step.
            return GetFullPathCrossplatform(Path.Combine(Constants.DataPathDynamicAbsolute, localPath));
        }

        /// <summary>
        /// Gets absolute path (relative to static data folder).
        /// Converts the path to operating system specific format (for example, forward slashes on Linux).
        /// Returns the absolute path.
        /// </summary>
        /// <param name="localPath">The path to folder or file relative to static data</param>
        /// <returns>The absolute path</returns>
        public static string GetAbsolutePathAtStaticData(string localPath)
        {
            return GetFullPathCrossplatform(Path.Combine(Constants.DataPathStaticAbsolute, localPath));
        }

        /// <summary>
        /// Cross-platform version of Path.GetFullPath.
        /// </summary>
        /// <param name="path">The path to check and convert to cross-platform path</param>
        public static string GetFullPathCrossplatform(string path)
        {
            // Windows and Other skip this block and get plain Path.GetFullPath, so a tilde is not
            // expanded there.
            if (OSHelper.IsUnixOrMacOSX)
            {
                if (path.StartsWith("~"))
                {
                    // Only the first character is replaced: with HOME=/home/u, "~\Mods" becomes
                    // "/home/u\Mods" here and "/home/u/Mods" after the slash swap.
                    path = Environment.GetEnvironmentVariable("HOME") + path.Substring(1);
                }

                path = path.Replace('\\', '/');
            }

            // Path.GetFullPath resolves a relative result against the process working directory.
            return Path.GetFullPath(path);
        }
    }
}
