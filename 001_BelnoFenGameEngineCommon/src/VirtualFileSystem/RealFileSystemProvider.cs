/*
 * Indexes the files under one core folder and a list of mod folders, maps each virtual path to its
 * real path on disk, and reads file contents from there. Init builds the mod order, then scans
 * each folder through AddFolder, which drops temporary and hidden files and may start a watcher.
 * It then fills Files and ModsFiles with VirtualFile entries. Watcher callbacks enter
 * OnFileChanged, which updates the maps under fileChangesSyncLock by swapping in new copies and
 * queues a change record. The first record of a batch starts a background thread that waits for
 * changes to go quiet, merges delete/create pairs and raises FileChanged for each record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.VirtualFileSystem.Watcher;

namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    public class RealFileSystemProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Started only after the constructor's scan; it is the clock for lastChangeTime and
        /// TimeSinceLastFileChange.
        /// </summary>
        private readonly Stopwatch stopwatch;

        private bool isDisposed;

        /// <summary>
        /// True while a notifications thread is pending, so a burst of changes starts one thread
        /// rather than one per change.
        /// </summary>
        private bool isFilesChanged;

        /// <summary>
        /// Guards pendingFileChangedNotifications, isFilesChanged, lastChangeTime and the map swaps
        /// between watcher callbacks and the notifications thread.
        /// </summary>
        private readonly object fileChangesSyncLock = new object();
        /// <summary>
        /// Keyed by folder path, which also serves as the mod name; each inner map goes from
        /// virtual path to real full path, both compared case-insensitively.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, string>> folderFiles = new Dictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private readonly IDictionary<string, RealFileSystemWatcher> folderWatchers = new Dictionary<string, RealFileSystemWatcher>(StringComparer.OrdinalIgnoreCase);

        private readonly List<VirtualFileChangedArgs> pendingFileChangedNotifications = new List<VirtualFileChangedArgs>();

        /// <summary>
        /// Starts one day in the past, so before any change the elapsed gap is already large: at
        /// elapsed 0 the gap is 0 - (-1 day) = 1 day.
        /// </summary>
        private TimeSpan lastChangeTime = TimeSpan.FromDays(-1);

        internal RealFileSystemProvider(
            string coreModPackPath,
            string[] modsPacksPaths,
            bool isFileSystemWatchersEnabled)
            : base(coreModPackPath,
                   modsPacksPaths)
        {
            // Must be set before Init, because AddFolder reads it to decide whether to create
            // watchers.
            this.IsFileSystemWatchersEnabled = isFileSystemWatchersEnabled;

            this.Init();

            this.stopwatch = Stopwatch.StartNew();
        }

        ~RealFileSystemProvider()
        {
            this.Dispose();
        }

        public event Action<VirtualFileChangedArgs> FileChanged;

        public override long Crc => 0;

        public bool IsFileSystemWatchersEnabled { get; private set; }

        /// <summary>
        /// Read by the notifications thread, which holds back delivery until this gap reaches about
        /// a third of a second.
        /// </summary>
        public TimeSpan TimeSinceLastFileChange => this.stopwatch.Elapsed - this.lastChangeTime;

        public override long TotalSize => 0;

        public override void Dispose()
        {
            // Both an explicit call and the finalizer reach this method, and the flag makes the
            // second call a no-op.
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;

            foreach (var folderWatcher in this.folderWatchers.Values)
            {
                folderWatcher.Dispose();
            }

            this.folderWatchers.Clear();
            this.folderFiles.Clear();

            base.Dispose();

            GC.SuppressFinalize(this);
        }

        public override Stream GetFileStream(VirtualFile file)
        {
            try
            {
                // Looks up by mod name and then virtual path; an unknown key throws and is caught
                // below like any read error, giving an empty stream.
                return File.OpenRead(this.folderFiles[file.ModName][file.Path]);
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + file);
                return Stream.Null;
            }
        }

        /// <summary>
        /// Has no catch, so an unknown mod or virtual path throws KeyNotFoundException to the
        /// caller.
        /// </summary>
        public string GetRealFilePath(VirtualFile file)
        {
            return this.folderFiles[file.ModName][file.Path];
        }

        public override byte[] LoadFileBinary(VirtualFile file)
        {
            try
            {
                // Any failure, including an unknown path, is logged and yields an empty array.
                return File.ReadAllBytes(this.GetRealFilePath(file));
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + file);
                return new byte[0];
            }
        }

        public void ReInit()
        {
            // Init adds every folder and its watcher anew, so the old ones go first.
            foreach (var folderWatcher in this.folderWatchers.Values)
            {
                folderWatcher.Dispose();
            }

            this.folderWatchers.Clear();
            this.folderFiles.Clear();
            this.Init();
        }

        private void AddFolder(string folderPath)
        {
            // Folder paths are compared case-insensitively, so the same folder listed twice with
            // different casing is also rejected.
            if (this.folderFiles.ContainsKey(folderPath))
            {
                throw new Exception("Already added folder: " + folderPath);
            }

            var virtualFilesPathList = new List<string>();
            // The collected entries are the part of each path after folderPath, because the real
            // path below is rebuilt by plain concatenation.
            FileHelper.GetFilesAtDirectoryRecursive(folderPath, folderPath, virtualFilesPathList);

            IDictionary<string, string> folder;
            folder = new Dictionary<string, string>(virtualFilesPathList.Count,
                                                    StringComparer.OrdinalIgnoreCase);

            foreach (var virtualFilePath in virtualFilesPathList)
            {
                // Leading slashes are trimmed so keys never start with '/'. GetVirtualPath
                // produces the same form for watcher events, so both lookups agree.
                var path = NormalizePath(virtualFilePath).TrimStart('/');
                // Ignored files never enter the map, so they can be neither served nor looked up
                // later.
                if (this.CheckFileShouldBeIgnored(path))
                {
                    continue;
                }

                string realFileFullPath = folderPath + virtualFilePath;

                folder.Add(path, realFileFullPath);
            }

            this.folderFiles.Add(folderPath, folder);

            // OnFileChanged indexes folderFiles with the event's FileWatcherPath, so the watcher's
            // path has to match this folder key.
            if (this.IsFileSystemWatchersEnabled)
            {
                var folderWatcher = new RealFileSystemWatcher(folderPath,
                                                              this.OnFileChanged,
                                                              this.OnFileWatcherError);
                this.folderWatchers.Add(folderPath, folderWatcher);
            }
        }

        /// <summary>
        /// Returns true for an empty path and for hidden, temporary or backup names. Examples:
        /// ".git/config" by its first char, "data/.cfg" by its file name, "a.tmp", "notes~". The
        /// substring tests match anywhere, so "my_template.xml" and "ui_tmp/b.png" are ignored too.
        /// </summary>
        private bool CheckFileShouldBeIgnored(string virtualPath)
        {
            if (virtualPath.Length == 0)
            {
                return true;
            }

            char firstChar = virtualPath[0];
            // Tests the last path segment, so a hidden file inside a subfolder is caught even when
            // the path itself does not start with '.'.
            char fileNameFirstChar = Path.GetFileName(virtualPath)[0];
            return firstChar
                   == '.' // ignore unix hidden files
                   || fileNameFirstChar
                   == '.' // ignore unix hidden files in subfolders
                   || virtualPath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                   || virtualPath.EndsWith(".temp", StringComparison.OrdinalIgnoreCase)
                   || virtualPath.EndsWith(".backup", StringComparison.OrdinalIgnoreCase)
                   || virtualPath.EndsWith("~", StringComparison.OrdinalIgnoreCase)
                   || virtualPath.IndexOf("_tmp", StringComparison.OrdinalIgnoreCase) >= 0
                   || virtualPath.IndexOf("_temp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string GetVirtualPath(string realFileSystemPath, string modName)
        {
            return NormalizePath(realFileSystemPath.Substring(modName.Length)).TrimStart('/');
        }

        private void Init()
        {
            this.Files.Clear();
            this.ModsFiles.Clear();

            // create mods order list
            int index = 0;
            // Holds one slot for the core folder plus one per mod. Core comes first, then mods in
            // the given order, each by its last path segment.
            this.ModsOrder = new string[this.CurrentModsPacksPaths.Length + 1];
            this.ModsOrder[index++] = Path.GetFileName(this.CurrentCoreModPath);
            foreach (var modPackFilePath in this.CurrentModsPacksPaths)
            {
                this.ModsOrder[index++] = Path.GetFileName(modPackFilePath);
            }

            // create folders
            if (!Directory.Exists(this.CurrentCoreModPath))
            {
                throw new Exception("folder not found: " + this.CurrentCoreModPath);
            }

            this.AddFolder(this.CurrentCoreModPath);

            foreach (var extractFromModPath in this.CurrentModsPacksPaths)
            {
                if (!Directory.Exists(extractFromModPath))
                {
                    throw new Exception("folder not found: " + extractFromModPath);
                }

                this.AddFolder(extractFromModPath);
            }

            // create files info
            foreach (var folderFilePair in this.folderFiles)
            {
                var folder = folderFilePair.Value;
                var folderName = folderFilePair.Key;

                var filesList = new List<VirtualFile>(folder.Count);
                foreach (var filePathPair in folder)
                {
                    if (this.CheckFileShouldBeIgnored(filePathPair.Key))
                    {
                        continue;
                    }

                    // Size and last write time are read from disk once here and feed the
                    // VirtualFile's checksum.
                    var fileInfo = new FileInfo(filePathPair.Value);
                    long realFileSize = fileInfo.Length;
                    string virtualPath = filePathPair.Key;
                    var virtualFile = VirtualFile.CreateWithoutCrc(Path.GetFileName(virtualPath.Replace('/', Path.DirectorySeparatorChar)),
                                                                   folderName,
                                                                   virtualPath,
                                                                   (ulong)realFileSize,
                                                                   fileInfo.LastWriteTimeUtc);
                    this.Files[virtualPath] = virtualFile;
                    filesList.Add(virtualFile);
                }

                // Keyed by folder path, as in folderFiles, rather than by the short names in
                // ModsOrder.
                this.ModsFiles[folderName] = filesList;
            }

            Global.Logger.Write(
                $"Real file system initialized successfully:{Environment.NewLine}"
                + $"Core mod: {Path.GetFileNameWithoutExtension(this.CurrentCoreModPath)}{Environment.NewLine}"
                + $"Mods list:{Environment.NewLine}"
                + $"{(this.CurrentModsPacksPaths.Any() ? this.CurrentModsPacksPaths.Select(fp => "   * " + Path.GetFileNameWithoutExtension(fp)).GetJoinedString(Environment.NewLine) : "   --no mods--")}{Environment.NewLine}"
                + $"Total files count: {this.Files.Count}",
                LogSeverity.Important);

            // The full listing is built only when Dev logging is on; the capacity assumes about
            // 100 characters per file.
            if (Global.Logger.IsShouldWrite(LogSeverity.Dev))
            {
                var allFilesList = new StringBuilder(this.Files.Count * 100);

                foreach (var filePair in this.Files)
                {
                    allFilesList.AppendLine(filePair.Value.ToString());
                }

                Global.Logger.Write("Game file system files list:" + Environment.NewLine
                                    + allFilesList,
                                    LogSeverity.Dev);
            }
        }

        /// <summary>
        /// Returns false for ignored or missing files. If reading the file's info throws, it
        /// retries with sleeps of 100, 200 … 600 ms. The seventh failure is rethrown after 2.1 s of
        /// total waiting.
        /// </summary>
        private bool InternalAddFile(string fullpath, string modName, out VirtualFile createdVirtualFile)
        {
            var virtualPath = this.GetVirtualPath(fullpath, modName);
            if (this.CheckFileShouldBeIgnored(virtualPath))
            {
                createdVirtualFile = null;
                return false;
            }

            int retry = 0;

            while (true)
            {
                try
                {
                    var fileInfo = new FileInfo(fullpath);

                    if (!fileInfo.Exists)
                    {
                        createdVirtualFile = null;
                        return false;
                    }

                    createdVirtualFile = VirtualFile.CreateWithoutCrc(Path.GetFileName(virtualPath.Replace('/', Path.DirectorySeparatorChar)),
                                                                      modName,
                                                                      virtualPath,
                                                                      (ulong)fileInfo.Length,
                                                                      fileInfo.LastWriteTimeUtc);
                }
                catch (Exception ex)
                {
                    if (retry > 5)
                    {
                        throw ex;
                    }

                    retry++;
                    Thread.Sleep(TimeSpan.FromMilliseconds(retry * 100));
                    continue;
                }

                break;
            }

            // Builds new copies and swaps the references in, so a reader already holding the old
            // map or list keeps an unchanged snapshot.
            var folderFiles = new Dictionary<string, string>(
                this.folderFiles[modName],
                StringComparer.OrdinalIgnoreCase);
            // A path already indexed, as a rename over an existing file gives, is replaced.
            folderFiles[virtualPath] = fullpath;
            this.folderFiles[modName] = folderFiles;

            var modFiles = new List<VirtualFile>(this.ModsFiles[modName]);
            modFiles.Remove(this.FindModFile(modName, virtualPath));
            modFiles.Add(createdVirtualFile);
            this.ModsFiles[modName] = modFiles;

            this.ResolveFile(virtualPath);
            return true;
        }

        /// <summary>
        /// Returns false and changes nothing when the folder holds no file at the virtual path.
        /// Otherwise it removes the entry from the folder's collections using the same
        /// copy-and-swap pattern, and the path falls back to a folder beneath that holds it.
        /// </summary>
        private bool InternalDeleteFile(string fullpath, string modName, out VirtualFile removedVirtualFile)
        {
            var virtualPath = this.GetVirtualPath(fullpath, modName);

            removedVirtualFile = this.FindModFile(modName, virtualPath);
            if (removedVirtualFile == null)
            {
                return false;
            }

            var folderFiles = new Dictionary<string, string>(
                this.folderFiles[modName],
                StringComparer.OrdinalIgnoreCase);
            folderFiles.Remove(virtualPath);
            this.folderFiles[modName] = folderFiles;

            var modFiles = new List<VirtualFile>(this.ModsFiles[modName]);
            modFiles.Remove(removedVirtualFile);
            this.ModsFiles[modName] = modFiles;

            this.ResolveFile(virtualPath);
            return true;
        }

        private VirtualFile FindModFile(string modName, string virtualPath)
        {
            return this.ModsFiles[modName].FirstOrDefault(file => string.Equals(file.Path, virtualPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Points the virtual path at the file of the last folder, in Init's order, that holds it,
        /// so a later mod overrides an earlier one; with no such folder the path is dropped. Files
        /// is swapped for a new copy.
        /// </summary>
        private void ResolveFile(string virtualPath)
        {
            var files = new Dictionary<string, VirtualFile>(
                this.Files,
                StringComparer.OrdinalIgnoreCase);
            files.Remove(virtualPath);
            foreach (var folderName in this.folderFiles.Keys)
            {
                var file = this.FindModFile(folderName, virtualPath);
                if (file != null)
                {
                    files[virtualPath] = file;
                }
            }

            this.Files = files;
        }

        /// <summary>
        /// The event's FileWatcherPath is the mod key. A record is queued only when
        /// needRegenerateFilesList ends true. Deleted records carry only the old file, Created
        /// records only the current one, and Renamed records both, queued when the delete or the
        /// add succeeds, so a rename to an ignored name is reported with the old file alone.
        /// Changed updates the existing VirtualFile in place, so holders of it see the new size and
        /// time.
        /// </summary>
        private void OnFileChanged(RealFileChangedArgs e)
        {
            var modName = e.FileWatcherPath;

            VirtualFile virtualFileOld = null;
            VirtualFile virtualFileCurrent = null;

            bool needRegenerateFilesList;

            lock (this.fileChangesSyncLock)
            {
                switch (e.ChangeType)
                {
                    case RealFileChangedArgs.FileChangeType.Deleted:
                        needRegenerateFilesList = this.InternalDeleteFile(e.FullPathOld, modName, out virtualFileOld);
                        break;

                    case RealFileChangedArgs.FileChangeType.Created:
                        needRegenerateFilesList = this.InternalAddFile(e.FullPathCurrent, modName, out virtualFileCurrent);
                        break;

                    case RealFileChangedArgs.FileChangeType.Renamed:
                        needRegenerateFilesList = this.InternalDeleteFile(e.FullPathOld, modName, out virtualFileOld);
                        needRegenerateFilesList |= this.InternalAddFile(e.FullPathCurrent, modName, out virtualFileCurrent);
                        break;

                    case RealFileChangedArgs.FileChangeType.Changed:
                        string changedFileFullPath = e.FullPathCurrent;
                        // Finds the virtual path by scanning for an exact, case-sensitive match on
                        // the real path. When nothing matches, FirstOrDefault returns a default
                        // pair whose Key is null, which the next check catches.
                        var changedFileVirtualPath = this.folderFiles[modName].FirstOrDefault(pair => changedFileFullPath == pair.Value).Key;
                        if (!string.IsNullOrEmpty(changedFileVirtualPath))
                        {
                            virtualFileOld = null;
                            virtualFileCurrent = this.FindModFile(modName, changedFileVirtualPath);
                            if (!this.UpdateVirtualFile(virtualFileCurrent))
                            {
                                // file is deleted
                                virtualFileCurrent = null;
                                needRegenerateFilesList=false;
                            }
                            else
                            {
                                needRegenerateFilesList = true;
                            }
                        }
                        else
                        {
                            // there is no such file in file list - strange!
                            needRegenerateFilesList = false;
                            virtualFileCurrent = null;
                            virtualFileOld = null;
                        }

                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (!needRegenerateFilesList)
                {
                    return;
                }

                // Every queued change pushes this time forward, delaying delivery until changes
                // have paused.
                this.lastChangeTime = this.stopwatch.Elapsed;

                this.pendingFileChangedNotifications.Add(new VirtualFileChangedArgs(virtualFileOld, virtualFileCurrent));

                // A thread is already waiting and will deliver this record with the rest of the
                // batch.
                if (this.isFilesChanged)
                {
                    return;
                }

                this.isFilesChanged = true;
            }

            // Started outside the lock; only the change that set isFilesChanged gets here.
            this.StartFileSystemsNotificationsThread();
        }

        /// <summary>
        /// Any watcher error becomes an exception thrown from the watcher's callback.
        /// </summary>
        private void OnFileWatcherError()
        {
            throw new Exception("File system crashed - received File watcher error");
        }

        /// <summary>
        /// Polls every 100 ms and delivers once 0.333 s have passed since the last change. Example:
        /// with changes at 1.0 s and 1.2 s, delivery happens at the first poll at or after about
        /// 1.533 s. FileChanged handlers run on this thread while fileChangesSyncLock is held, so
        /// watcher callbacks wait until the handlers return.
        /// </summary>
        private void StartFileSystemsNotificationsThread()
        {
            new Thread(
                    delegate ()
                    {
                        while (true)
                        {
                            Thread.Sleep(100);
                            lock (this.fileChangesSyncLock)
                            {
                                if (this.TimeSinceLastFileChange < TimeSpan.FromSeconds(0.333f))
                                {
                                    continue;
                                }

                                //aggregate notifications
                                for (int i = 0; i < this.pendingFileChangedNotifications.Count - 1; i++)
                                {
                                    var current = this.pendingFileChangedNotifications[i];
                                    var next = this.pendingFileChangedNotifications[i + 1];
                                    // A delete-only record followed by a create-only record for
                                    // the same Path is taken as one replace. The delete record is
                                    // dropped, so deleting and recreating "a.png" raises only the
                                    // create record.
                                    if (current.VirtualFileCurrent == null && next.VirtualFileOld == null)
                                    {
                                        // part of rename operation (combining)
                                        if (current.VirtualFileOld?.Path == next.VirtualFileCurrent?.Path)
                                        {
                                            this.pendingFileChangedNotifications.RemoveAt(i);
                                        }
                                    }
                                }

                                foreach (var fileChangedNotification in this.pendingFileChangedNotifications)
                                {
                                    this.FileChanged?.Invoke(fileChangedNotification);
                                }

                                // Cleared under the lock, so the next change starts a new thread
                                // for a new batch.
                                this.isFilesChanged = false;
                                this.pendingFileChangedNotifications.Clear();
                            }

                            break;
                        }
                    })
                {
                    // A background thread, so a pending batch does not keep the process alive.
                    Name = "FileSystemNotificationsThread",
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal
                }
                .Start();
        }

        /// <summary>
        /// Returns false when the real file no longer exists. Otherwise it writes the new size and
        /// write time into the shared VirtualFile instance.
        /// </summary>
        private bool UpdateVirtualFile(VirtualFile virtualFile)
        {
            var fileInfo = new FileInfo(this.GetRealFilePath(virtualFile));
            if (!fileInfo.Exists)
            {
                return false;
            }

            virtualFile.UpdateSizeAndDate((ulong)fileInfo.Length, fileInfo.LastWriteTimeUtc);
            return true;
        }
    }
}
