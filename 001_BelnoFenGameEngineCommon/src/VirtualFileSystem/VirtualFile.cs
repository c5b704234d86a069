/*
 * Describes one file in the virtual file system: its name, owning mod, virtual path, size, last
 * write time and checksum. Instances come only from the two factories: CreateWithCrc for entries
 * that have a stored CRC and CreateWithoutCrc for loose files. The private constructor derives
 * Extension, NameWithoutExtension and Checksum once.
 */
using System;
using System.IO;

namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    public class VirtualFile
    {
        private string name;

        private VirtualFile(
            string name,
            string modName,
            string path,
            ulong fileSize,
            ulong archiveEntryCrc,
            bool hasCrc,
            DateTime lastWriteTimeUtc = default(DateTime))
        {
            this.Name = name;
            this.Extension = System.IO.Path.GetExtension(name);
            this.ModName = modName;
            this.Path = path;
            this.FileSize = fileSize;
            this.LastWriteTimeUtc = lastWriteTimeUtc;

            // Must run last, because CalculateChecksum reads FileSize, Path and LastWriteTimeUtc.
            this.Checksum = this.CalculateChecksum(hasCrc, archiveEntryCrc);
        }

        public ulong Checksum { get; set; }

        public string Extension { get; }

        public ulong FileSize { get; private set; }

        public DateTime LastWriteTimeUtc { get; private set; }

        public string ModName { get; }

        public string Name
        {
            get => this.name;
            set
            {
                this.name = value;
                // Backslashes become the platform separator first, so "ui\a.png" gives "a" on any
                // platform.
                this.NameWithoutExtension =
                    System.IO.Path.GetFileNameWithoutExtension(
                        value.Replace('\\',
                                      System.IO.Path.DirectorySeparatorChar));
            }
        }

        public string NameWithoutExtension { get; private set; }

        public string Path { get; }

        public override string ToString()
        {
            return $"{this.Path} in {this.ModName} ({this.FileSize} bytes)";
        }

        /// <summary>
        /// Mutates this instance, so every collection and caller holding it sees the new values.
        /// </summary>
        public void UpdateSizeAndDate(ulong fileSize, DateTime lastWriteTimeUtc)
        {
            this.FileSize = fileSize;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
        }

        internal static VirtualFile CreateWithCrc(
            string name,
            string modName,
            string path,
            ulong fileSize,
            ulong crc)
        {
            return new VirtualFile(name,
                                   modName,
                                   path,
                                   fileSize,
                                   crc,
                                   true);
        }

        internal static VirtualFile CreateWithoutCrc(
            string name,
            string modName,
            string path,
            ulong fileSize,
            DateTime lastWriteTimeUtc)
        {
            return new VirtualFile(name,
                                   modName,
                                   path,
                                   fileSize,
                                   0,
                                   false,
                                   lastWriteTimeUtc);
        }

        /// <summary>
        /// With a CRC the result is size plus CRC, for example 100 + 5 = 105. Otherwise it adds the
        /// path's hash, the size and the write-time ticks in long and casts the sum to ulong, so a
        /// negative total wraps to a large value.
        /// </summary>
        private ulong CalculateChecksum(bool hasArchiveCrc, ulong archiveEntryCrc)
        {
            if (hasArchiveCrc)
            {
                return this.FileSize + archiveEntryCrc;
            }

            return (ulong)(this.Path.GetHashCode() + (long)this.FileSize + this.LastWriteTimeUtc.Ticks);
        }
    }
}
