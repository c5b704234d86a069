/*
 * Offers only reads over virtual files, alongside the core mod path, the mod pack paths, the mod
 * order, a total size and a Crc. Files are found by exact path, prefix, regex, folder or mod name,
 * and are read as a stream, bytes or text, either by path or by VirtualFile. NormalizePath turns a
 * path into a normal form.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface IFileSystemProvider : IDisposable
    {
        ICollection<VirtualFile> AllFiles { get; }

        long Crc { get; }

        string CurrentCoreModPath { get; }

        string[] CurrentModsPacksPaths { get; }

        string[] ModsOrder { get; }

        long TotalSize { get; }

        VirtualFile FindFileRegex(string basePath, string localPath);

        IList<VirtualFile> FindFiles(string startsWith);

        VirtualFile GetFile(string path);

        Stream GetFileStream(string path);

        Stream GetFileStream(VirtualFile file);

        /// <summary>
        /// The two GetFolder overloads differ only in the extension filter.
        /// </summary>
        IList<VirtualFile> GetFolder(string directoryPath, string extension);

        IList<VirtualFile> GetFolder(string directoryPath);

        IList<VirtualFile> GetFolderByMod(string modName, string directoryPath, string extension);

        IList<string> GetFolders(string directoryPath);

        bool IsFileExists(string path);

        bool IsFileExistsRegex(string basePath, string localPath);

        byte[] LoadFileBinary(string path);

        byte[] LoadFileBinary(VirtualFile file);

        string LoadFileContent(string path);

        string LoadFileContent(VirtualFile file);

        string NormalizePath(string path);
    }
}
