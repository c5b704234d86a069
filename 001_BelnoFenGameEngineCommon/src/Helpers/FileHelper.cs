/*
 * File and directory operations that wrap System.IO with shared failure handling. Most changing
 * methods catch UnauthorizedAccessException, pass the path to AskToElevateRights and rethrow. For
 * other errors they ask WillReleaseLockedFile whether the path was freed and, if so, repeat the
 * same call. Deletes of missing targets are mostly silent no-ops, while missing sources throw.
 * Relative file lists come from cutting the root path's length off each full path, and
 * CopyDirectory relies on this when it rebuilds target paths by plain concatenation.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using BelnoFen.GameEngine.Common.Logging;

    public static class FileHelper
    {
        #region Public Methods

        /// <summary>
        /// Copies every file under pathFrom, subfolders included, into the same relative place
        /// under pathTo. Relative names keep their leading separator: pathFrom "C:\a" and file
        /// "C:\a\b\c.txt" give "\b\c.txt", copied with pathTo "D:\x" to "D:\x\b\c.txt". If pathFrom
        /// ends with a separator, pathTo must too, or the two names run together.
        /// </summary>
        public static void CopyDirectory(string pathFrom, string pathTo, bool overwrite)
        {
            if (!Directory.Exists(pathFrom))
            {
                throw new Exception("Directory not found: " + pathFrom);
            }

            CreateDirectoryIfNotExists(pathTo);

            var files = new List<string>();
            GetFilesAtDirectoryRecursive(pathFrom, pathFrom, files);

            // A file that fails to copy is logged and skipped, so the copy carries on and the
            // caller gets no failure.
            foreach (var file in files)
            {
                try
                {
                    CopyFile(pathFrom + file, pathTo + file, overwrite);
                }
                catch (Exception ex)
                {
                    Global.Logger.WriteException(ex, "Unable to copy file");
                }
            }
        }

        /// <summary>
        /// The target folder is created before anything else. With overwrite false, an existing
        /// target is left alone and the call returns without error.
        /// </summary>
        public static void CopyFile(string pathFrom, string pathTo, bool overwrite)
        {
            CreateDirectoryIfNotExists(Path.GetDirectoryName(pathTo));

            try
            {
                if (!overwrite && File.Exists(pathTo))
                {
                    return;
                }

                File.Copy(pathFrom, pathTo, overwrite);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(pathTo);
                throw ex;
            }
            catch (Exception ex)
            {
                // A missing source is rethrown at once, without the locked-file check.
                if (ex is FileNotFoundException)
                {
                    throw;
                }

                if (WillReleaseLockedFile(pathFrom)
                    || WillReleaseLockedFile(pathTo))
                {
                    CopyFile(pathFrom, pathTo, overwrite);
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// An existing directory is left untouched; an access error goes to AskToElevateRights and
        /// is rethrown.
        /// </summary>
        public static void CreateDirectoryIfNotExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
        }

        /// <summary>
        /// Any existing file is deleted first, with its attributes cleared, so File.Create starts
        /// an empty file; the caller owns the returned stream and must dispose it.
        /// </summary>
        public static FileStream CreateFile(string path)
        {
            DeleteFileIfExists(path);
            return File.Create(path);
        }

        /// <summary>
        /// Does nothing if the path is missing, and deletes the directory only when it holds no
        /// files and no subdirectories.
        /// </summary>
        public static void DeleteDirectoryIfEmpty(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            var d = new DirectoryInfo(path);
            if (d.GetFileSystemInfos().Length == 0)
            {
                d.Delete();
            }
        }

        /// <summary>
        /// Deletes the whole tree; a missing path is a no-op.
        /// </summary>
        public static void DeleteDirectoryIfExists(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
            catch
            {
                if (WillReleaseLockedFile(path))
                {
                    DeleteDirectoryIfExists(path);
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Every error is logged and not rethrown, so callers get no signal. The root itself is
        /// deleted too when its whole tree is empty.
        /// </summary>
        public static void DeleteEmptySubDirectoriesInDirectory(string installationDirectoryPathAbsolute)
        {
            try
            {
                DeleteDirectoriesRecursive(new DirectoryInfo(installationDirectoryPathAbsolute));
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(
                    ex,
                    "Error while deleting empty subdirectories at \"" + installationDirectoryPathAbsolute + "\"");
            }
        }

        public static void DeleteFileIfExists(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                // Attributes are reset to Normal first because File.Delete fails on a read-only
                // file.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
            catch
            {
                if (WillReleaseLockedFile(path))
                {
                    DeleteFileIfExists(path);
                    return;
                }

                throw;
            }
        }

        public static void DeleteFilesIfExists(params string[] paths)
        {
            foreach (var path in paths)
            {
                DeleteFileIfExists(path);
            }
        }

        /// <summary>
        /// Returns the summed length in bytes of all files in all subdirectories, or 0 when the
        /// directory is missing.
        /// </summary>
        public static long GetDirectorySize(string path)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }

            return new DirectoryInfo(path).GetFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        /// <summary>
        /// Lists only top-level files, not folders, each with the path's length cut off: path
        /// "C:\a" yields "\f.txt".
        /// </summary>
        public static string[] GetFilesAtDirectory(string path)
        {
            return Directory.GetFileSystemEntries(path, "*.*")
                .Where(e => (File.GetAttributes(e) & FileAttributes.Directory) != FileAttributes.Directory)
                .Select(s => s.Substring(path.Length))
                .ToArray();
        }

        /// <summary>
        /// Appends to filesList the path of every file below path, relative to rootPath, recursing
        /// into subdirectories; the first call passes the same value for both.
        /// </summary>
        public static void GetFilesAtDirectoryRecursive(string rootPath, string path, List<string> filesList)
        {
            foreach (var entry in Directory.GetFileSystemEntries(path, "*.*"))
            {
                if ((File.GetAttributes(entry) & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    filesList.Add(entry.Substring(rootPath.Length));
                }
                else
                {
                    GetFilesAtDirectoryRecursive(rootPath, entry, filesList);
                }
            }
        }

        /// <summary>
        /// A missing file throws a plain Exception, not FileNotFoundException.
        /// </summary>
        public static long GetFileSize(string path)
        {
            if (!File.Exists(path))
            {
                throw new Exception("File not exists: " + path);
            }

            return new FileInfo(path).Length;
        }

        [Obsolete("Not tested, not works in Unity 5")]
        public static string GetFreeSpaceReport()
        {
            var sb = new StringBuilder();
            var info = DriveInfo.GetDrives();
            for (int i = 0, length = info.Length; i < length; i++)
            {
                var drive = info[i];
                sb.Append(drive.Name).Append(" (").Append((drive.TotalFreeSpace / 1024d / 1024d).ToString("0.##"))
                    .Append(")");

                if (i < length - 1)
                {
                    sb.Append(", ");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The source must exist. With overwrite true, an existing target tree is deleted before
        /// the move; with false, an existing target throws.
        /// </summary>
        public static void MoveDirectory(string pathFrom, string pathTo, bool overwrite)
        {
            if (!Directory.Exists(pathFrom))
            {
                throw new Exception("Directory not found: " + pathFrom);
            }

            if (Directory.Exists(pathTo))
            {
                if (!overwrite)
                {
                    throw new Exception("Directory exists and will not be overwritten: " + pathTo);
                }

                DeleteDirectoryIfExists(pathTo);
            }

            Directory.Move(pathFrom, pathTo);
        }

        /// <summary>
        /// The source must exist; the target folder is created and an existing target file is
        /// deleted before File.Move when overwrite is set, else refused.
        /// </summary>
        public static void MoveFile(string pathFrom, string pathTo, bool overwrite)
        {
            if (!File.Exists(pathFrom))
            {
                throw new FileNotFoundException("File not found", pathFrom);
            }

            if (!overwrite && File.Exists(pathTo))
            {
                throw new Exception("File exists and will not be overwritten: " + pathTo);
            }

            try
            {
                CreateDirectoryIfNotExists(Path.GetDirectoryName(pathTo));
                DeleteFileIfExists(pathTo);
                File.Move(pathFrom, pathTo);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(pathTo);
                throw ex;
            }
            catch
            {
                if (WillReleaseLockedFile(pathFrom)
                    || WillReleaseLockedFile(pathTo))
                {
                    MoveFile(pathFrom, pathTo, overwrite);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <param name="path"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <exception cref="DirectoryNotFoundException">
        /// The directory specified by <paramref name="path"/> cannot be found.
        /// </exception>
        /// <exception cref="IOException">
        /// - and -<paramref name="mode"/> is <see cref="FileMode.CreateNew"/>
        /// - or-<paramref name="mode"/> is <see cref="FileMode.Truncate"/>
        /// - or -<paramref name="mode"/> is <see cref="FileMode.Open"/> or <see cref="FileMode.Create"/> or <see cref="FileMode.OpenOrCreate"/> or <see cref="FileMode.Append"/> and a file with the same <paramref name="path"/> exists already.
        /// - or-
        /// An I/O error, such as specifying <see cref="FileMode.CreateNew"/> when the file specified by <paramref name="path"/> already exists, occurred.-or-The
        /// stream has been closed.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// .<paramref name="access"/> specifies write and the file has the <see cref="FileAttributes.ReadOnly"/> attribute.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="path"/> is an empty string (""), contains only white space, or contains one or more invalid characters.
        /// -or-<paramref name="path"/> refers to a non-file device, such as "con:", "com1:", "lpt1:", etc. in an NTFS environment.
        /// </exception>
        /// <exception cref="PathTooLongException">
        /// The specified path, file name, or both exceed the system-defined maximum length. For example, on Windows-based platforms, paths must be less than 248 characters, and file names must be less than 260 characters.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.-or-.</exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="access"/> is invalid,.
        /// - or-
        /// <see cref="FileAccess.Write"/><paramref name="mode"/> is <see cref="FileMode.Truncate"/> or <see cref="FileMode.Append"/>
        /// - or-
        /// <paramref name="mode"/> is <see cref="FileMode.Append"/> and <paramref name="access"/> is not <see cref="FileAccess.Write"/>.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> contains an invalid value.</exception>
        /// <exception cref="IOException">
        /// An I/O error occurred, such as specifying <see cref="FileMode.CreateNew"/> when the file specified by <paramref name="path"/> already exists.
        /// </exception>
        /// <exception cref="SecurityException">The caller does not have the required permission.</exception>
        /// <exception cref="FileNotFoundException">
        /// The file specified in <paramref name="path"/> was not found.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// <paramref name="path"/> refers to a non-file device, such as "con:", "com1:", "lpt1:", etc. in a non-NTFS environment.
        /// </exception>
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            try
            {
                // Opens with a 128 KiB buffer; mode, access and sharing are passed through
                // unchanged.
                return new FileStream(path, mode, access, share, bufferSize: Constants.FileOperationsBufferSize);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
            catch
            {
                if (WillReleaseLockedFile(path))
                {
                    return Open(path, mode, access, share);
                }

                throw;
            }
        }

        public static FileStream OpenRead(string path)
        {
            try
            {
                // Same access and lock handling as Open, using File.OpenRead.
                return File.OpenRead(path);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
            catch
            {
                if (WillReleaseLockedFile(path))
                {
                    return OpenRead(path);
                }

                throw;
            }
        }

        /// <summary>
        /// Leaves an empty directory at path, first deleting any existing one along with its
        /// contents.
        /// </summary>
        public static void OverwriteDirectory(string path)
        {
            DeleteDirectoryIfExists(path);

            try
            {
                Directory.CreateDirectory(path);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
        }

        /// <summary>
        /// Empties the directory but keeps it: files are deleted one by one with their attributes
        /// reset, then each subdirectory tree. A missing path throws from GetFiles.
        /// </summary>
        public static void PurgeDirectory(string path)
        {
            var d = new DirectoryInfo(path);
            foreach (var file in d.GetFiles())
            {
                DeleteFileIfExists(file.FullName);
            }

            foreach (var di in d.GetDirectories())
            {
                DeleteDirectoryIfExists(di.FullName);
            }
        }

        /// <summary>
        /// Replaces any existing file, clearing its attributes, and creates the folder before
        /// writing.
        /// </summary>
        public static void WriteAllBytes(string path, byte[] content)
        {
            DeleteFileIfExists(path);
            CreateDirectoryIfNotExists(Path.GetDirectoryName(path));

            try
            {
                File.WriteAllBytes(path, content);
            }
            catch (UnauthorizedAccessException ex)
            {
                AskToElevateRights(path);
                throw ex;
            }
        }

        private static void AskToElevateRights(string path)
        {
        }

        /// <summary>
        /// Post-order walk: children are visited first and their results combined with &amp;=,
        /// which still calls the method for every child. A directory is deleted only when all its
        /// subdirectories were deleted and it has no files. A root with an empty subfolder a and a
        /// subfolder b holding a file deletes a, keeps b and keeps the root.
        /// </summary>
        private static bool DeleteDirectoriesRecursive(DirectoryInfo d)
        {
            var resultDeleted = true;
            foreach (var directoryInfo in d.GetDirectories())
            {
                resultDeleted &= DeleteDirectoriesRecursive(directoryInfo);
            }

            if (resultDeleted && d.GetFiles().Length == 0)
            {
                d.Delete();
                return true;
            }

            return false;
        }

        private static bool WillReleaseLockedFile(string path)
        {
            return false;
        }

        /// <summary>
        /// Unlike DeleteFileIfExists, it does not reset attributes and never rethrows: a missing
        /// file counts as deleted, and any failure is logged and returns false.
        /// </summary>
        public static bool TryDelete(string path)
        {
            if (!File.Exists(path))
            {
                return true;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                // cannot delete file
                Global.Logger.Write($"Cannot delete file \"{path}\"", LogSeverity.Error);
                return false;
            }
        }
        #endregion
    }
}
