/*
 * Watches one folder and all its subfolders with a FileSystemWatcher and hands every created,
 * deleted, changed or renamed entry to the onChanged callback as a RealFileChangedArgs, and every
 * watcher error to onError. Callbacks run on the watcher's threads. Dispose stops the watching.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem.Watcher
{
    using System;
    using System.IO;

    using static BelnoFen.GameEngine.Common.VirtualFileSystem.Watcher.RealFileChangedArgs;

    public class RealFileSystemWatcher : IDisposable
    {
        private readonly string folderPath;

        private readonly FileSystemWatcher fileSystemWatcher;

        private readonly Action<RealFileChangedArgs> onChanged;

        public RealFileSystemWatcher(string folderPath, Action<RealFileChangedArgs> onChanged, Action onError)
        {
            this.folderPath = folderPath;
            this.onChanged = onChanged;

            this.fileSystemWatcher = new FileSystemWatcher(folderPath)
            {
                IncludeSubdirectories = true
            };

            this.fileSystemWatcher.Created += (sender, e) => this.Notify(FileChangeType.Created, null, e.Name);
            this.fileSystemWatcher.Deleted += (sender, e) => this.Notify(FileChangeType.Deleted, e.Name, null);
            this.fileSystemWatcher.Changed += (sender, e) => this.Notify(FileChangeType.Changed, null, e.Name);
            this.fileSystemWatcher.Renamed += (sender, e) => this.Notify(FileChangeType.Renamed, e.OldName, e.Name);
            this.fileSystemWatcher.Error += (sender, e) => onError();

            this.fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            this.fileSystemWatcher.EnableRaisingEvents = false;
            this.fileSystemWatcher.Dispose();
        }

        /// <summary>
        /// Builds full paths the way the folder scan does, by combining the folder with the
        /// relative name, so the provider finds them among the paths it indexed.
        /// </summary>
        private void Notify(FileChangeType changeType, string relativePathOld, string relativePathCurrent)
        {
            this.onChanged(
                new RealFileChangedArgs(
                    this.folderPath,
                    changeType,
                    relativePathOld == null ? null : Path.Combine(this.folderPath, relativePathOld),
                    relativePathCurrent == null ? null : Path.Combine(this.folderPath, relativePathCurrent)));
        }
    }
}
