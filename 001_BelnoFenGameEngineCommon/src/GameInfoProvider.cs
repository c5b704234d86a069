/*
 * Finds the game's identity at startup by reflection and exposes it through static properties. The
 * static constructor runs once, on first access to any member. It scans the loaded assemblies for
 * the first concrete class implementing IGameInfo, creates one instance of it and keeps it in
 * GameInfo. If none is found it throws, so every later access to the class fails as well.
 */
namespace BelnoFen.GameEngine.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Primitives;

    public static class GameInfoProvider
    {
        private static readonly IGameInfo GameInfo;

        static GameInfoProvider()
        {
            IEnumerable<Assembly> assemblies;
            // When there is an entry assembly, only assemblies loaded from its folder are
            // searched; otherwise the else branch searches everything except System and mscorlib
            // assemblies.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                // use only assemblies from the folder
                var folder = Path.GetDirectoryName(entryAssembly.Location);
                // A prefix match on Location selects assemblies from the entry folder. The entry
                // assembly is appended via ConcatOne, and Distinct drops it again if the folder
                // filter already matched it.
                assemblies =
                    AppDomain.CurrentDomain.GetAssemblies()
                             .Where(assembly => assembly.Location.StartsWith(folder))
                             .ConcatOne(entryAssembly)
                             .Distinct();
            }
            else // is running on Android
            {
                // use all assemblies except the System ones
                assemblies =
                    AppDomain.CurrentDomain.GetAssemblies()
                             .Where(
                                 assembly =>
                                     !assembly.FullName.StartsWith("System.")
                                     &&
                                     !assembly.FullName.StartsWith("mscorlib")).Distinct();
            }

            // The sequence is materialized once so the same list is searched and then reported in
            // the exception message.
            var assemblyList = assemblies as IList<Assembly> ?? assemblies.ToList();
            foreach (var assembly in assemblyList)
            {
                // Only the first matching type in each assembly is considered, and the first
                // assembly in enumeration order that has one wins. The type needs a parameterless
                // constructor for Activator.CreateInstance.
                var gameInfoType =
                    assembly.GetTypes()
                            .FirstOrDefault(
                                t => t.IsClass && !t.IsAbstract && typeof(IGameInfo).IsAssignableFrom(t));
                if (gameInfoType != null)
                {
                    GameInfo = (IGameInfo)Activator.CreateInstance(gameInfoType);
                    return;
                }
            }

            // Reached only when no assembly had a match. The message lists the searched assemblies
            // and all loaded ones so the gap can be seen.
            throw new Exception(
                "Cannot find GameInfo."
                + Environment.NewLine
                + "Assemblies checked: "
                + assemblyList.Select(a => a.FullName).GetJoinedString(", ")
                + Environment.NewLine
                + "Assemblies available: "
                + AppDomain.CurrentDomain.GetAssemblies().Select(a => a.FullName).GetJoinedString(", "));
        }

        /// <summary>
        /// Each property forwards to the single instance created by the static constructor.
        /// </summary>
        public static ushort DefaultGameServerPort => GameInfo.DefaultGameServerPort;

        public static string GameCryptoPublicKeyXml => GameInfo.GameCryptoPublicKeyXml;

        /// <summary>
        /// A key under which the game is registered in master server IS.
        /// </summary>
        public static string GameKey => GameInfo.GameKey;

        public static string GameName => GameInfo.GameName;

        public static AppVersion VersionNumber => GameInfo.VersionNumber;

        public static string VersionString => GameInfo.VersionString;

        public static AppVersion VersionNumberWithBuildNumber => GameInfo.VersionNumberWithBuildNumber;

        public interface IGameInfo
        {
            ushort DefaultGameServerPort { get; }

            string GameCryptoPublicKeyXml { get; }

            /// <summary>
            /// A key under which the game is registered in master server IS.
            /// </summary>
            string GameKey { get; }

            string GameName { get; }

            AppVersion VersionNumber { get; }

            string VersionString { get; }

            AppVersion VersionNumberWithBuildNumber { get; }
        }
    }
}
