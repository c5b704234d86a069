/*
 * Holds process-wide services and flags shared by the engine: buffer pool, console commands,
 * logger, file system and XML providers, language, and the quit signal. The static constructor
 * creates the fixed services and records the main thread. The other properties are assigned later
 * by startup code. IsQuit and QuitWaitHandle let threads poll or block on shutdown. ValidateXmls
 * is changed at run time by the XML data providers.
 */
namespace BelnoFen.GameEngine.Common
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BelnoFen.Common.MasterToken;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.ConsoleCommands;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Localization;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Utils;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;
    using BelnoFen.GameEngine.Common.Xml;
    using JetBrains.Annotations;

    public static class Global
    {
        public static readonly BufferManager BufferManager;

        /// <summary>
        /// This manager used by WorldServer and Launcher.
        /// </summary>
        public static readonly ConsoleCommandsManager ConsoleCommandsManager;

        public static readonly bool DebugForceSingleThread;

        /// <summary>
        /// Processors count in the system. Read-only.
        /// </summary>
        public static readonly int ProcessorsCount;

        /// <summary>
        /// Reference to the main thread.
        /// </summary>
        [NotNull]
        private static readonly Thread MainThread;

        private static readonly ManualResetEvent QuitManualResetEvent;

        [CanBeNull]
        private static Func<DataPacket, INetworkCommand> commandBinder;

        /// <summary>
        /// Global application quit flag. Cannot be cancelled once set.
        /// </summary>
        private static bool isQuit;

        private static ulong? steamUserId;

        private static bool validateXmls;

        static Global()
        {
            // The two sizes passed are 100 MB for the pool and 10 MB per buffer.
            BufferManager = BufferManager.CreateBufferManager(
                100 * 1024 * 1024, // 100 MB
                10 * 1024 * 1024); // 10 MB

            ConsoleCommandsManager = new ConsoleCommandsManager();

            DebugForceSingleThread = false;

            // The event starts unsignaled and is never reset, so once quit is set, waits on
            // QuitWaitHandle return immediately.
            QuitManualResetEvent = new ManualResetEvent(false);

            validateXmls = true;

            ProcessorsCount = Environment.ProcessorCount;

            // Recorded here, so the thread that first touches Global counts as the main thread for
            // IsMainThread.
            MainThread = Thread.CurrentThread;

            // A console logger is set here so code can log before any other logger is assigned.
            Logger = new ConsoleLogger(LogSeverity.Debug);

            // Requires an exact, case-sensitive argument "-fromLauncher".
            IsLaunchFromLauncher = Environment.GetCommandLineArgs().Any(a => a.Equals("-fromLauncher"));

            // Called with no arguments here; the SteamUserId setter calls it again with the user
            // ID entry.
            MasterTokenFileUtility.Setup();
        }

        public static ConsoleListener ConsoleListener { get; set; }

        /// <summary>
        /// File system provider.
        /// </summary>
        public static IFileSystemProvider FileSystemProvider { get; set; }

        public static bool ForceNoXmlValidation { get; set; }

        public static bool IsLaunchFromLauncher { get; set; }

        /// <summary>
        /// Returns true if the code is running on main thread.
        /// </summary>
        public static bool IsMainThread => MainThread == Thread.CurrentThread;

        /// <summary>
        /// Global application quit flag. Cannot be cancelled once set.
        /// </summary>
        public static bool IsQuit
        {
            get { return isQuit; }
            set
            {
                // Setting the same value does nothing, and true to false throws. Only false to
                // true passes: the flag is stored before the event is signaled, so a woken waiter
                // already sees IsQuit as true.
                if (isQuit == value)
                {
                    return;
                }

                if (isQuit && !value)
                {
                    throw new Exception("Cannot cancel quit");
                }

                isQuit = value;
                QuitManualResetEvent.Set();
            }
        }

        public static LocalizationProvider Localization { get; set; }

        public static ILogger Logger { get; set; }

        /// <summary>
        /// Built on first access and stored in commandBinder for later calls.
        /// </summary>
        public static Func<DataPacket, INetworkCommand> NetworkCommandBinder
            =>
                commandBinder ?? (commandBinder = CommandBinderHelper.CreateCommandBinder());

        public static WaitHandle QuitWaitHandle => QuitManualResetEvent;

        /// <summary>
        /// Used only by Launcher to register current customer login in master token.
        /// </summary>
        public static ulong? SteamUserId
        {
            get { return steamUserId; }
            set
            {
                steamUserId = value;
                // Every assignment reruns Setup; null passes an empty array. A value of 42 passes
                // "SteamUserID=42", formatted with invariant culture.
                MasterTokenFileUtility.Setup(
                    SteamUserId.HasValue
                        ? new[] { "SteamUserID=" + SteamUserId.Value.ToString(CultureInfo.InvariantCulture) }
                        : new string[0]);
            }
        }

        public static string SystemLanguage { get; set; }

        public static bool ValidateXmls
        {
            // ForceNoXmlValidation overrides the stored flag: while it is true the getter returns
            // false, whatever was last assigned.
            get { return !ForceNoXmlValidation && validateXmls; }

            set
            {
                validateXmls = value;
            }
        }

        public static XmlLanguagesProvider XmlLanguagesProvider { get; set; }

        public static BaseXmlDataProvider XmlTypesProvider { get; set; }

        public static void SetupSystemLanguage()
        {
            try
            {
                // For example "en-US" becomes "en_us". The invariant culture has an empty name,
                // which the fallback below handles.
                SystemLanguage =
                    CultureInfo.CurrentUICulture.Name
                               .ToLowerInvariant()
                               .Replace("-", "_");
            }
            catch
            {
                SystemLanguage = string.Empty;
            }

            if (string.IsNullOrEmpty(SystemLanguage))
            {
                SystemLanguage = "en_us";
            }
        }
    }
}
