/*
 * One change seen by a RealFileSystemWatcher: the watched folder as it was given, the kind of
 * change, and the file's full paths before and after it, each built as the folder plus the path
 * relative to it. Deleted has only the old path, Created and Changed only the current one, and
 * Renamed both.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem.Watcher
{
    public class RealFileChangedArgs
    {
        public RealFileChangedArgs(
            string fileWatcherPath,
            FileChangeType changeType,
            string fullPathOld,
            string fullPathCurrent)
        {
            this.FileWatcherPath = fileWatcherPath;
            this.ChangeType = changeType;
            this.FullPathOld = fullPathOld;
            this.FullPathCurrent = fullPathCurrent;
        }

        public enum FileChangeType
        {
            Created,

            Deleted,

            Changed,

            Renamed
        }

        public FileChangeType ChangeType { get; }

        /// <summary>
        /// The folder path exactly as given to the watcher.
        /// </summary>
        public string FileWatcherPath { get; }

        public string FullPathCurrent { get; }

        public string FullPathOld { get; }
    }
}
