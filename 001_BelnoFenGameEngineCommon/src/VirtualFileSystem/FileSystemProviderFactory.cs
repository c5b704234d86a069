/*
 * Picks a provider by checking every path. If all are existing folders it returns
 * RealFileSystemProvider, and if all are existing files it returns VirtualFileSystemProvider. Any
 * other mix, including a path that does not exist, throws with every path listed.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using BelnoFen.GameEngine.Common.Extensions;

    public static class FileSystemProviderFactory
    {
        public static IFileSystemProvider CreateProvider(
            string corePath,
            string[] modsPacksPaths,
            bool isRealFileSystemWatchersEnabled)
        {
            var allPaths = new List<string> { corePath };
            // A null mods list means only the core path is checked.
            if (modsPacksPaths != null)
            {
                allPaths.AddRange(modsPacksPaths);
            }

            if (allPaths.TrueForAll(Directory.Exists))
            {
                return new RealFileSystemProvider(corePath, modsPacksPaths, isRealFileSystemWatchersEnabled);
            }

            if (allPaths.TrueForAll(File.Exists))
            {
                return new VirtualFileSystemProvider(corePath, modsPacksPaths);
            }

            throw new Exception(
                "Mixed mods types not supported - they should be all packed (.CPK/.DPK/.MPK) or all extracted (plain folders). Please check these paths: "
                + Environment.NewLine
                + allPaths.GetJoinedString(Environment.NewLine));
        }
    }
}
