/*
 * Indexes the files inside one core pack and a list of mod packs, all zip archives, and reads file
 * contents from the pack that holds them. Packs are indexed in order, core first, so a file in a
 * later pack overrides the same path in an earlier one. Each file keeps the CRC stored in its
 * archive; Crc sums the checksums of all indexed files and TotalSize their sizes. The archives
 * stay open until Dispose, and reads from one archive take turns on it.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using SharpCompress.Archives.Zip;

    public class VirtualFileSystemProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Keyed by pack path, which also serves as the mod name; each inner map goes from virtual
        /// path to the pack's entry.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, ZipArchiveEntry>> packEntries = new Dictionary<string, IDictionary<string, ZipArchiveEntry>>(StringComparer.OrdinalIgnoreCase);

        private readonly IDictionary<string, ZipArchive> packs = new Dictionary<string, ZipArchive>(StringComparer.OrdinalIgnoreCase);

        internal VirtualFileSystemProvider(
            string coreModPackFilepath,
            string[] modsPacksFilePaths)
            : base(coreModPackFilepath,
                   modsPacksFilePaths)
        {
            // Core comes first, then mods in the given order, each by its pack name.
            this.ModsOrder = new[] { coreModPackFilepath }.Concat(modsPacksFilePaths)
                                                         .Select(Path.GetFileNameWithoutExtension)
                                                         .ToArray();

            this.AddPack(coreModPackFilepath);
            foreach (var modPackFilePath in modsPacksFilePaths)
            {
                this.AddPack(modPackFilePath);
            }

            this.Crc = (long)CalculateChecksum(this.AllFiles);
            this.TotalSize = this.AllFiles.Sum(file => (long)file.FileSize);
        }

        public override long Crc { get; }

        public override long TotalSize { get; }

        public override void Dispose()
        {
            foreach (var pack in this.packs.Values)
            {
                pack.Dispose();
            }

            this.packs.Clear();
            this.packEntries.Clear();

            base.Dispose();
        }

        public override Stream GetFileStream(VirtualFile file)
        {
            return new MemoryStream(this.LoadFileBinary(file));
        }

        public override byte[] LoadFileBinary(VirtualFile file)
        {
            try
            {
                // Looks up by mod name and then virtual path; an unknown key throws and is caught
                // below like any read error, giving an empty array.
                var entry = this.packEntries[file.ModName][file.Path];
                lock (this.packs[file.ModName])
                {
                    using (var entryStream = entry.OpenEntryStream())
                    using (var memoryStream = new MemoryStream((int)entry.Size))
                    {
                        entryStream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "File not found or problem with loading: " + file);
                return new byte[0];
            }
        }

        private void AddPack(string packFilePath)
        {
            // Pack paths are compared case-insensitively, so the same pack listed twice is
            // rejected.
            if (this.packs.ContainsKey(packFilePath))
            {
                throw new Exception("Already added pack: " + packFilePath);
            }

            var pack = ZipArchive.Open(packFilePath);
            this.packs.Add(packFilePath, pack);

            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            var filesList = new List<VirtualFile>();
            foreach (var entry in pack.Entries.Where(entry => !entry.IsDirectory))
            {
                var path = this.NormalizePath(entry.Key).TrimStart('/');
                var virtualFile = VirtualFile.CreateWithCrc(Path.GetFileName(path),
                                                            packFilePath,
                                                            path,
                                                            (ulong)entry.Size,
                                                            (ulong)entry.Crc);
                entries[path] = entry;
                filesList.Add(virtualFile);
                // A later pack replaces the entry an earlier pack gave for the same path.
                this.Files[path] = virtualFile;
            }

            this.packEntries.Add(packFilePath, entries);
            this.ModsFiles[packFilePath] = filesList;
        }
    }
}
