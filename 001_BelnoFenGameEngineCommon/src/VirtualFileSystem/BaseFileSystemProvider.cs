/*
 * Base for providers that keep an index of game files keyed by path, matched without regard to
 * case, plus a separate file list per mod. Subclasses fill Files and ModsFiles and supply the raw
 * stream and byte access. The lookup methods here first normalize the caller's path to forward
 * slashes and then search the index. The path-based load methods catch every failure, log it and
 * return an empty result instead of throwing.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Helpers;

    public abstract class BaseFileSystemProvider : IFileSystemProvider, IDisposable
    {
        public const char PathCharSeparator = '/';

        /// <summary>
        /// Keyed by mod name, ignoring case; GetFolderByMod reads it.
        /// </summary>
        protected readonly IDictionary<string, IList<VirtualFile>> ModsFiles =
            new Dictionary<string, IList<VirtualFile>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys need forward slashes, since lookups normalize only the query and then compare it to
        /// keys as they stand.
        /// </summary>
        protected IDictionary<string, VirtualFile> Files = new Dictionary<string, VirtualFile>(StringComparer.OrdinalIgnoreCase);

        internal BaseFileSystemProvider(
            string coreModPackFilepath,
            string[] modsPacksFilePaths)
        {
            this.CurrentCoreModPath = coreModPackFilepath;
            this.CurrentModsPacksPaths = modsPacksFilePaths;
        }

        public ICollection<VirtualFile> AllFiles
        {
            get { return Files.Values; }
        }

        public string CurrentCoreModPath { get; }

        public string[] CurrentModsPacksPaths { get; }

        public abstract long Crc { get; }

        public virtual string[] ModsOrder { get; protected set; }

        public abstract long TotalSize { get; }

        /// <summary>
        /// Order of files does not matter and an empty collection gives 0; in the default unchecked
        /// context the ulong sum wraps on overflow.
        /// </summary>
        public static ulong CalculateChecksum(ICollection<VirtualFile> virtualFiles)
        {
            ulong fileChecksum = 0;

            foreach (var virtualFileInfo in virtualFiles)
            {
                fileChecksum += virtualFileInfo.Checksum;
            }

            return fileChecksum;
        }

        public virtual void Dispose()
        {
        }

        public VirtualFile FindFileRegex(string basePath, string localPath)
        {
            // With basePath "data/" and localPath "x.xml", the pattern "data/(|.+/)x.xml" matches
            // "data/x.xml" or "data/a/b/x.xml". Inputs are not escaped, so '.' matches any
            // character, and the pattern is not anchored, so it can match inside a longer key.
            var regexString = string.Format(
                "{0}(|.+/){1}",
                this.NormalizePath(basePath),
                this.NormalizePath(localPath));

            var regex = new Regex(regexString, RegexOptions.IgnoreCase);
            // When nothing matches, FirstOrDefault yields a default pair whose Value is null;
            // otherwise the first match in dictionary enumeration order wins.
            return this.Files.FirstOrDefault(file => regex.IsMatch(file.Key)).Value;
        }

        public IList<VirtualFile> FindFiles(string startsWith)
        {
            startsWith = this.NormalizePath(startsWith);
            return this.Files
                       .Where(p => p.Key.StartsWith(startsWith, StringComparison.OrdinalIgnoreCase))
                       .Select(p => p.Value)
                       .ToList();
        }

        public VirtualFile GetFile(string path)
        {
            path = this.NormalizePath(path);
            return this.Files.Find(path);
        }

        public Stream GetFileStream(string path)
        {
            try
            {
                path = this.NormalizePath(path);
                // An unknown path makes the indexer throw KeyNotFoundException, which the catch
                // logs before returning Stream.Null.
                var file = this.Files[path];
                return this.GetFileStream(file);
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + path);
                return Stream.Null;
            }
        }

        /// <summary>
        /// Plain prefix match with no trailing slash added, so nested files are included and "data"
        /// also matches keys under "database/".
        /// </summary>
        public IList<VirtualFile> GetFolder(string directoryPath)
        {
            directoryPath = this.NormalizePath(directoryPath);
            return this.Files.Where(f => f.Key.StartsWith(directoryPath, StringComparison.OrdinalIgnoreCase))
                       .Select(f => f.Value)
                       .ToList();
        }

        public IList<VirtualFile> GetFolder(string directoryPath, string extension)
        {
            directoryPath = this.NormalizePath(directoryPath);
            // Accepts both "xml" and ".xml".
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            return this.Files.Where(
                              f => f.Key.StartsWith(directoryPath, StringComparison.OrdinalIgnoreCase)
                                   && f.Key.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                       .Select(f => f.Value)
                       .ToList();
        }

        public IList<VirtualFile> GetFolderByMod(string modName, string directoryPath, string extension)
        {
            directoryPath = this.NormalizePath(directoryPath);

            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            // An unknown mod throws rather than giving an empty list.
            if (!this.ModsFiles.ContainsKey(modName))
            {
                throw new Exception("Mod not found: " + modName);
            }

            return this.ModsFiles[modName]
                       .Where(
                           f => f.Path.StartsWith(directoryPath, StringComparison.OrdinalIgnoreCase)
                                && f.Path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                       .ToList();
        }

        public IList<string> GetFolders(string directoryPath)
        {
            directoryPath = this.NormalizePath(directoryPath);
            var directoryPathLength = directoryPath.Length;
            // Trace for "data/" with keys "data/a/x.xml", "data/A/y.xml" and "data/z.xml": the
            // remainders are "a/x.xml", "A/y.xml" and "z.xml". "z.xml" has no slash and is
            // dropped. "a" and "A" fall into one group that keeps the first casing seen, giving
            // ["data/a/"].
            return this.Files.Where(f => f.Key.StartsWith(directoryPath, StringComparison.OrdinalIgnoreCase))
                       .Select(f => f.Key.Remove(0, directoryPathLength))
                       .Where(f => f.IndexOf('/') > 0)
                       .Select(f => f.Substring(0, f.IndexOf('/')))
                       .GroupBy(f => f, f => f, StringComparer.OrdinalIgnoreCase)
                       .Select(f => directoryPath + f.Key + "/")
                       .Select(this.NormalizePath)
                       .ToList();
        }

        public bool IsFileExists(string path)
        {
            path = this.NormalizePath(path);
            return this.Files.ContainsKey(path);
        }

        /// <summary>
        /// Follows the same unescaped, unanchored regex matching as FindFileRegex.
        /// </summary>
        public bool IsFileExistsRegex(string basePath, string localPath)
        {
            return FindFileRegex(basePath, localPath) != null;
        }

        public byte[] LoadFileBinary(string path)
        {
            try
            {
                path = this.NormalizePath(path);
                var file = this.Files[path];
                return this.LoadFileBinary(file);
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + path);
                // Returning an empty array leaves a missing file looking the same as an empty one.
                return new byte[0];
            }
        }

        public string LoadFileContent(string path)
        {
            try
            {
                path = this.NormalizePath(path);
                var file = this.Files[path];
                return this.LoadFileContent(file);
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + path);
                return string.Empty;
            }
        }

        /// <summary>
        /// Failures here are not caught; only the path-based overload logs them and returns an
        /// empty string.
        /// </summary>
        public string LoadFileContent(VirtualFile file)
        {
            return StringHelper.GetUtf8StringWithoutBOM(this.LoadFileBinary(file));
        }

        /// <summary>
        /// Only backslashes are changed; case is left as is and is handled by the case-insensitive
        /// comparers.
        /// </summary>
        public virtual string NormalizePath(string path)
        {
            return path.Replace('\\', '/');
        }

        public abstract Stream GetFileStream(VirtualFile file);

        public abstract byte[] LoadFileBinary(VirtualFile file);
    }
}
