using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelnoFen.Tests.Library
{
    /// <summary>
    /// A folder under the system temp folder that a test makes, fills with files and zip packs, and
    /// deletes when disposed.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "belnofen_test_" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(this.Root);
        }

        public string this[string relativePath] => Path.Combine(this.Root, relativePath);

        /// <summary>
        /// Writes each pair of relative path and text under relativeFolder, and returns the folder.
        /// </summary>
        public string Write(string relativeFolder, params string[] pathsAndTexts)
        {
            for (var i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var filePath = Path.Combine(this[relativeFolder], pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, pathsAndTexts[i + 1]);
            }

            return this[relativeFolder];
        }

        /// <summary>
        /// Makes a zip pack holding each pair of entry name and text, and returns its path.
        /// </summary>
        public string Zip(string relativePath, params string[] entriesAndTexts)
        {
            var zipPath = this[relativePath];
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
            {
                for (var i = 0; i < entriesAndTexts.Length; i += 2)
                {
                    using (var stream = zip.CreateEntry(entriesAndTexts[i]).Open())
                    {
                        var bytes = Encoding.UTF8.GetBytes(entriesAndTexts[i + 1]);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }

            return zipPath;
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }
    }
}
