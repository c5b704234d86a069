using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.VirtualFileSystem;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class VirtualFileSystemTests : IDisposable
    {
        private static readonly string[] CoreFiles = { "data/a.txt", "core a", "data/sub/b.txt", "core b", "readme.txt", "readme" };

        private static readonly string[] ModFiles = { "data/a.txt", "mod a!" };

        private readonly TempFolder folder = new TempFolder();

        public VirtualFileSystemTests()
        {
            Global.Logger = new ConsoleLogger(LogSeverity.Warning);
        }

        public void Dispose()
        {
            this.folder.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ModFileOverridesCoreFileInFoldersAndPacks(bool packed)
        {
            var core = packed ? this.folder.Zip("core.cpk", CoreFiles) : this.folder.Write("core", CoreFiles);
            var mod = packed ? this.folder.Zip("mod.mpk", ModFiles) : this.folder.Write("mod", ModFiles.Concat(new[] { "data/.hidden", "x", "data/a.txt~", "x" }).ToArray());

            using (var fileSystem = FileSystemProviderFactory.CreateProvider(core, new[] { mod }, false))
            {
                Assert.IsType(packed ? typeof(VirtualFileSystemProvider) : typeof(RealFileSystemProvider), fileSystem);
                Assert.Equal(new[] { "core", "mod" }, fileSystem.ModsOrder);
                Assert.Equal("mod a!", fileSystem.LoadFileContent("data\\A.txt"));
                Assert.Equal(mod, fileSystem.GetFile("data/a.txt").ModName);
                Assert.Equal("core b", fileSystem.LoadFileContent(fileSystem.GetFile("data/sub/b.txt")));
                Assert.Equal(new[] { "data/a.txt", "data/sub/b.txt" }, fileSystem.FindFiles("data/").Select(f => f.Path).OrderBy(p => p));
                Assert.Equal(new[] { "data/sub/" }, fileSystem.GetFolders("data/"));
                Assert.Equal(string.Empty, fileSystem.LoadFileContent("data/none.txt"));
                Assert.Equal(packed ? 6 + 6 + 6 : 0, fileSystem.TotalSize);
            }
        }

        [Fact]
        public void MixedFoldersAndPacksAreRefused()
        {
            var core = this.folder.Write("core", CoreFiles);
            var mod = this.folder.Zip("mod.mpk", ModFiles);

            var exception = Assert.Throws<Exception>(() => FileSystemProviderFactory.CreateProvider(core, new[] { mod }, false));

            Assert.Contains(core + Environment.NewLine + mod, exception.Message);
        }

        [Fact]
        public void ReInitIndexesTheFoldersAfresh()
        {
            var core = this.folder.Write("core", CoreFiles);
            using (var fileSystem = (RealFileSystemProvider)FileSystemProviderFactory.CreateProvider(core, new string[0], false))
            {
                File.Delete(Path.Combine(core, "readme.txt"));
                this.folder.Write("core", "data/new.txt", "new");

                fileSystem.ReInit();

                Assert.Equal("new", fileSystem.LoadFileContent("data/new.txt"));
                Assert.False(fileSystem.IsFileExists("readme.txt"));
                Assert.Equal(3, fileSystem.AllFiles.Count);
            }
        }

        [Fact]
        public void FileChangedIsRaisedForCreatedChangedRenamedAndDeletedFiles()
        {
            var core = this.folder.Write("core", CoreFiles);
            var changes = new BlockingCollection<VirtualFileChangedArgs>();
            using (var fileSystem = (RealFileSystemProvider)FileSystemProviderFactory.CreateProvider(core, new string[0], true))
            {
                fileSystem.FileChanged += changes.Add;
                var path = Path.Combine(core, "data", "new.txt");

                File.WriteAllText(path, "new");
                WaitFor(changes, c => c.VirtualFileCurrent?.Path == "data/new.txt" && c.VirtualFileCurrent.FileSize == 3);
                Assert.Equal("new", fileSystem.LoadFileContent("data/new.txt"));

                File.WriteAllText(path, "changed");
                WaitFor(changes, c => c.VirtualFileCurrent?.Path == "data/new.txt" && c.VirtualFileCurrent.FileSize == 7);
                Assert.Equal("changed", fileSystem.LoadFileContent("data/new.txt"));

                // Reported as one rename or as a delete and a create.
                File.Move(path, Path.Combine(core, "data", "renamed.txt"));
                WaitFor(changes, c => c.VirtualFileCurrent?.Path == "data/renamed.txt");
                Assert.Null(fileSystem.GetFile("data/new.txt"));

                File.Delete(Path.Combine(core, "data", "renamed.txt"));
                WaitFor(changes, c => c.VirtualFileOld?.Path == "data/renamed.txt" && c.VirtualFileCurrent == null);
                Assert.Null(fileSystem.GetFile("data/renamed.txt"));
            }
        }

        [Fact]
        public void ChangesOnAnIndexedPathResolveAsAFreshScanWould()
        {
            var core = this.folder.Write("core", CoreFiles);
            var mod = this.folder.Write("mod", ModFiles);
            var changes = new BlockingCollection<VirtualFileChangedArgs>();
            using (var fileSystem = (RealFileSystemProvider)FileSystemProviderFactory.CreateProvider(core, new[] { mod }, true))
            {
                fileSystem.FileChanged += changes.Add;

                // Saved as editors save: written aside, then renamed over the file.
                File.Replace(Path.Combine(this.folder.Write("core", "readme.tmp", "new readme"), "readme.tmp"), Path.Combine(core, "readme.txt"), null);
                WaitFor(changes, c => c.VirtualFileCurrent?.Path == "readme.txt");
                Assert.Equal("new readme", fileSystem.LoadFileContent("readme.txt"));

                // A mod's new file overrides the core's, and removing a mod's override reveals the core's.
                this.folder.Write("mod", "readme.txt", "mod readme");
                WaitFor(changes, c => c.VirtualFileCurrent?.ModName == mod && c.VirtualFileCurrent.Path == "readme.txt");
                Assert.Equal("mod readme", fileSystem.LoadFileContent("readme.txt"));

                File.Delete(Path.Combine(mod, "data", "a.txt"));
                WaitFor(changes, c => c.VirtualFileOld?.Path == "data/a.txt");
                Assert.Equal("core a", fileSystem.LoadFileContent("data/a.txt"));
            }
        }

        /// <summary>
        /// Waits a few seconds at most for a change that matches, skipping the others (a platform
        /// may report one write as several changes).
        /// </summary>
        private static void WaitFor(BlockingCollection<VirtualFileChangedArgs> changes, Func<VirtualFileChangedArgs, bool> isExpected)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(5))
            {
                if (changes.TryTake(out var change, 100) && isExpected(change))
                {
                    return;
                }
            }

            Assert.Fail("No expected file change within 5 seconds");
        }
    }
}
