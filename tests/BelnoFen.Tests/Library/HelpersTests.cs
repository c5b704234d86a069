/*
 * Covers the engine's helpers: data paths derived from Constants, FileHelper's copy, move and
 * delete operations, launch argument lookup, TypesHelper's reflection walks, and the Global quit
 * flag. Each test class instance uses its own temp folder, which Dispose removes whether or not a
 * test created it. The quit flag test runs in a fresh AppDomain, because the flag cannot be
 * cleared once set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Helpers;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class HelpersTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "belnofen_helpers_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            FileHelper.DeleteDirectoryIfExists(this.folder);
        }

        [Fact]
        public void DataPathsLieUnderTheGamesFolders()
        {
            // Setting the dynamic path also creates the folder, which the next assert checks.
            Constants.DataPathDynamicAbsolute = Path.Combine(this.folder, "dynamic");
            Constants.DataPathStaticAbsolute = Path.Combine(this.folder, "static");

            Assert.True(Directory.Exists(Constants.DataPathDynamicAbsolute));
            // A relative path written with a backslash comes out joined with the platform's
            // separator.
            Assert.Equal(
                Path.Combine(this.folder, "dynamic", "Saves", "slot1.xml"),
                PathHelper.GetAbsolutePathAtDynamicData("Saves\\slot1.xml"));
            Assert.Equal(Path.Combine(this.folder, "dynamic", "Mods"), PathHelper.ModsFolderPathAtDynamicData);
            Assert.Equal(Path.Combine(this.folder, "static", "Core"), PathHelper.CoreFolderPath);
            // This path is built from HOME and .config, not from Constants, so it differs from the
            // dynamic folder set above.
            Assert.Equal(
                Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config", "JalreVan", "Test Game"),
                PathHelper.GeneratePathToDynamicData());
        }

        [Fact]
        public void FileHelperCopiesMovesAndDeletesFolders()
        {
            var source = Path.Combine(this.folder, "source");
            // WriteAllBytes creates the missing source and sub folders on the way.
            FileHelper.WriteAllBytes(Path.Combine(source, "a.txt"), new byte[] { 1 });
            FileHelper.WriteAllBytes(Path.Combine(source, "sub", "b.txt"), new byte[] { 2, 3 });
            Directory.CreateDirectory(Path.Combine(source, "empty", "inner"));

            var copy = Path.Combine(this.folder, "copy");
            FileHelper.CopyDirectory(source, copy, overwrite: false);
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(Path.Combine(copy, "sub", "b.txt")));
            // The size is the sum of the file lengths in all subfolders: 1 + 2 = 3 bytes.
            Assert.Equal(3, FileHelper.GetDirectorySize(copy));

            FileHelper.WriteAllBytes(Path.Combine(source, "a.txt"), new byte[] { 9 });
            // Copying again without overwrite keeps the copy's existing a.txt at 1, even though
            // the source now holds 9.
            FileHelper.CopyDirectory(source, copy, overwrite: false);
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(copy, "a.txt")));

            var moved = Path.Combine(this.folder, "moved");
            // Moving removes the source folder.
            FileHelper.MoveDirectory(copy, moved, overwrite: false);
            Assert.False(Directory.Exists(copy));
            // Moving onto an existing folder without overwrite throws; with overwrite, the
            // source's a.txt replaces the moved one.
            Assert.ThrowsAny<Exception>(() => FileHelper.MoveDirectory(source, moved, overwrite: false));
            FileHelper.MoveDirectory(source, moved, overwrite: true);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(moved, "a.txt")));
            var file = Path.Combine(moved, "sub", "b.txt");
            // MoveFile onto an existing file without overwrite throws and leaves the target
            // untouched.
            Assert.ThrowsAny<Exception>(() => FileHelper.MoveFile(Path.Combine(moved, "a.txt"), file, overwrite: false));
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(file));
            FileHelper.MoveFile(Path.Combine(moved, "a.txt"), file, overwrite: true);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(file));

            // Removes the empty folder along with its empty inner folder, but keeps sub, which
            // holds a file.
            FileHelper.DeleteEmptySubDirectoriesInDirectory(moved);
            Assert.False(Directory.Exists(Path.Combine(moved, "empty")));
            Assert.True(Directory.Exists(Path.Combine(moved, "sub")));

            FileHelper.DeleteDirectoryIfExists(moved);
            Assert.False(Directory.Exists(moved));
        }

        /// <summary>
        /// The last occurrence of the flag wins; a flag with nothing after it, or no flag at all,
        /// gives null.
        /// </summary>
        [Theory]
        [InlineData("-port 1 -port 2", "2")]
        [InlineData("-name x -port", null)]
        [InlineData("-name x", null)]
        public void LaunchArgsGiveTheValueAfterTheFlag(string args, string expected)
        {
            Assert.Equal(expected, LaunchArgsHelper.GetArgValue("-port", args.Split(' ')));
        }

        [Fact]
        public void TypesHelperFindsTypesAndWalksTheHierarchy()
        {
            Assert.Same(typeof(PathHelper), TypesHelper.FindType("BelnoFen.GameEngine.Common.Helpers.PathHelper"));
            // An unknown name yields null rather than an exception.
            Assert.Null(TypesHelper.FindType("BelnoFen.NoSuchType"));

            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The list keeps both fields named Shared, the one in Base and the one hiding it in
            // Derived.
            Assert.Equal(
                new[] { "Shared", "baseField", "Shared", "derivedField" },
                typeof(Derived).GetFieldsInSelfAndParentAsList(Flags).Select(f => f.Name));
            // Only the methods declared in Base and Derived appear, none from object.
            Assert.Equal(
                new[] { "First", "Second", "Third" },
                typeof(Derived).GetMethodsInSelfAndParentTypes(Flags).Select(m => m.Name));
            // Unlike the list, this call keeps one field per name: Derived's Shared, which hides
            // Base's.
            Assert.Same(
                typeof(Derived).GetField("Shared"),
                typeof(Derived).GetFieldsInSelfAndParent(Flags).Single(f => f.Name == "Shared"));
            // The private field of the base type is found by walking up from Derived.
            Assert.Same(typeof(Base), typeof(Derived).GetFieldInSelfAndParent("baseField", Flags).DeclaringType);
            // Each property of the anonymous object becomes a string entry, so Count 2 becomes
            // "2".
            Assert.Equal(
                new Dictionary<string, string> { { "Name", "n" }, { "Count", "2" } },
                TypesHelper.ObjectToDictionary(new { Name = "n", Count = 2 }));
        }

        [Fact]
        public void QuitFlagIsSetOnceAndReleasesItsWaitHandle()
        {
            // The three values are the wait handle's state before setting, its state after
            // setting, and whether the flag stayed set when clearing it threw.
            Assert.Equal("False True True", FreshDomain.Run(SetQuit));
        }

        /// <summary>
        /// Runs inside the fresh domain and reports through SetData, which is how its findings get
        /// back to the test.
        /// </summary>
        private static void SetQuit()
        {
            var before = Global.QuitWaitHandle.WaitOne(0);
            Global.IsQuit = true;
            // Setting the flag a second time is expected not to throw.
            Global.IsQuit = true;
            var after = Global.QuitWaitHandle.WaitOne(0);
            var cancelThrows = false;
            try
            {
                // Clearing a set flag is expected to throw; the catch records whether the flag is
                // still set afterwards.
                Global.IsQuit = false;
            }
            catch (Exception)
            {
                cancelThrows = Global.IsQuit;
            }

            AppDomain.CurrentDomain.SetData("result", before + " " + after + " " + cancelThrows);
        }

#pragma warning disable 169, 649
        private class Base
        {
            public int Shared;

            private int baseField;

            public void First()
            {
            }

            public void Second()
            {
            }
        }

        private class Derived : Base
        {
            /// <summary>
            /// new hides Base.Shared, giving two fields with the same name in the hierarchy.
            /// </summary>
            public new int Shared;

            private int derivedField;

            public void Third()
            {
            }
        }
#pragma warning restore 169, 649
    }
}
