/*
 * Tests the mods catalog against a temporary game tree that the constructor builds under static
 * and dynamic data paths. Init catalogues the pack files and the mod folder, recording a load
 * warning for the pack without a header. GetModsFromConfig reads the mods config file, repairs
 * entries against the catalog, and returns the enabled mods with the core mod first. xUnit makes a
 * new instance for each test, so every test gets a fresh tree and fresh Constants paths, which
 * Dispose removes. Each test calls Init before the config methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.Mods;
using Xunit;
using static BelnoFen.GameEngine.Common.Mods.XmlModDescription;

namespace BelnoFen.Tests.Library
{
    /// <summary>
    /// Runs the catalog over a core pack with an expansion, a mod pack, a pack without header and a
    /// mod folder, with the game's static and dynamic data paths set as its start-up sets them.
    /// </summary>
    public class ModsCatalogTests : IDisposable
    {
        /// <summary>
        /// Passing all four types means no mod is left out by type, except in the test that narrows
        /// the filter.
        /// </summary>
        private static readonly GameModType[] AllTypes = { GameModType.Server, GameModType.ClientServer, GameModType.Client, GameModType.Localization };

        private readonly TempFolder folder = new TempFolder();

        public ModsCatalogTests()
        {
            Global.Logger = new ConsoleLogger(LogSeverity.Warning);
            Constants.DataPathStaticAbsolute = this.folder["static"];
            Constants.DataPathDynamicAbsolute = this.folder["dynamic"];
            // Zip takes the archive path followed by name and content pairs. The .cpk, .dpk and
            // .mpk packs come out as core, expansion and mod packs in the asserts.
            this.folder.Zip("static/Core/core.cpk", "header.xml", Header("core", "1.0", 2), "data/a.txt", "a");
            this.folder.Zip("static/Core/expansion.dpk", "header.xml", Header("expansion", "1.0", 2));
            // packmod's modtype is 4 and the others' is 2. A ClientServer-only filter keeps the
            // modtype 2 mods and drops packmod.
            this.folder.Zip("static/Mods/packmod.mpk", "header.xml", Header("packmod", "1.0", 4));
            // This pack has no header.xml, so Init reports it by its full path in
            // ModsCatalogLoadWarnings.
            this.folder.Zip("static/Mods/broken.mpk", "data/a.txt", "no header");
            // A plain folder with a header is catalogued as an unpacked mod.
            this.folder.Write("dynamic/Mods/foldermod", "header.xml", Header("foldermod", "1.0", 2));
        }

        public void Dispose()
        {
            this.folder.Dispose();
        }

        [Fact]
        public void InitCataloguesPacksAndFoldersAndFirstRunWritesConfig()
        {
            ModsCatalog.Init();

            // Catalog keys combine the id and version as id_version; CatalogByName is keyed by id
            // alone.
            Assert.Equal(new[] { "core_1.0", "expansion_1.0", "foldermod_1.0", "packmod_1.0" }, ModsCatalog.Catalog.Keys.OrderBy(k => k));
            Assert.True(ModsCatalog.Catalog["core_1.0"].IsCoremod);
            Assert.True(ModsCatalog.Catalog["expansion_1.0"].IsExpansion);
            Assert.True(ModsCatalog.CatalogByName["foldermod"].IsUnpackedMod);
            Assert.Contains(ModsCatalog.ModsCatalogLoadWarnings, w => w.Contains(this.folder["static/Mods/broken.mpk"]));

            // With no config file yet, the config written holds only core and expansion, not the
            // other catalogued mods.
            var mods = ModsCatalog.GetModsFromConfig(AllTypes, out var coreMod, true);

            Assert.Equal("core", coreMod.Id);
            Assert.Equal(new[] { "core", "expansion" }, mods.Select(m => m.Id));
            Assert.Equal(new[] { "core_1.0", "expansion_1.0" }, ModsCatalog.GetCurrentModsConfig().Select(m => m.ModId));
        }

        [Fact]
        public void ConfigNamingAMissingOrOlderModIsRepaired()
        {
            ModsCatalog.Init();
            // The deleted mod folder's I/O error is logged with its stack trace before the repair.
            var deleted = $"<unpacked_mod><mod_id>gone_1.0</mod_id><path>{this.folder["dynamic/Mods/gone"]}</path></unpacked_mod>";
            // A second core mod, from a folder, is left out of the repaired config.
            var secondCore = $"<unpacked_mod><mod_id>foldermod_1.0</mod_id><is_core_mod>1</is_core_mod><path>{this.folder["dynamic/Mods/foldermod"]}</path></unpacked_mod>";
            // The config mixes plain mod entries by id_version with unpacked_mod entries that
            // carry a path and an is_core_mod flag. Repair drops missing_1.0 with a warning, drops
            // the deleted folder and the second core, and moves packmod_0.9 to the catalogued
            // packmod_1.0 with a warning ending "old -> new".
            File.WriteAllText(PathHelper.ModsConfigFilePath, $"<mods><mod>core_1.0</mod><mod>missing_1.0</mod>{deleted}{secondCore}<mod>packmod_0.9</mod></mods>");

            var mods = ModsCatalog.GetModsFromConfig(AllTypes, out _, false);

            Assert.Equal(new[] { "core", "packmod" }, mods.Select(m => m.Id));
            Assert.Equal(new[] { "core_1.0", "packmod_1.0" }, ModsCatalog.GetCurrentModsConfig().Select(m => m.ModId));
            Assert.Contains("Mod was not found and will be removed from Mods Config: missing_1.0", ModsCatalog.ModsCatalogLoadWarnings);
            Assert.Contains(ModsCatalog.ModsCatalogLoadWarnings, w => w.EndsWith("packmod_0.9 -> packmod_1.0"));
        }

        [Fact]
        public void ASecondCoreModFromAFolderIsRepairedAway()
        {
            ModsCatalog.Init();
            var secondCore = $"<unpacked_mod><mod_id>foldermod_1.0</mod_id><is_core_mod>1</is_core_mod><path>{this.folder["dynamic/Mods/foldermod"]}</path></unpacked_mod>";
            File.WriteAllText(PathHelper.ModsConfigFilePath, $"<mods><mod>core_1.0</mod>{secondCore}</mods>");

            var mods = ModsCatalog.GetModsFromConfig(AllTypes, out var coreMod, false);

            Assert.Equal("core", coreMod.Id);
            Assert.Equal(new[] { "core" }, mods.Select(m => m.Id));
        }

        [Fact]
        public void AnUnpackedCoreModWithANewerHeaderStaysTheCoreOnRepair()
        {
            ModsCatalog.Init();
            // Listed as version 0.9 while the folder's header says 1.0. It is still the only core,
            // the missing entry is dropped, and core.cpk is not brought in.
            var folderCore = $"<unpacked_mod><mod_id>foldermod_0.9</mod_id><is_core_mod>1</is_core_mod><path>{this.folder["dynamic/Mods/foldermod"]}</path></unpacked_mod>";
            File.WriteAllText(PathHelper.ModsConfigFilePath, $"<mods>{folderCore}<mod>missing_1.0</mod></mods>");

            var mods = ModsCatalog.GetModsFromConfig(AllTypes, out var coreMod, false);

            Assert.Equal("foldermod", coreMod.Id);
            Assert.Equal(new[] { "foldermod" }, mods.Select(m => m.Id));
        }

        [Fact]
        public void WithoutACoreModNoConfigCanBeMade()
        {
            // Deleting the only core pack before Init leaves the catalog with no core mod, so
            // building a config throws a plain Exception.
            File.Delete(this.folder["static/Core/core.cpk"]);
            ModsCatalog.Init();

            var exception = Assert.Throws<Exception>(() => ModsCatalog.GetModsFromConfig(AllTypes, out _, false));

            Assert.StartsWith("There is no core mod available!", exception.Message);
        }

        [Fact]
        public void SetModsConfigSavesUnpackedModsAndFilterNarrowsTheList()
        {
            ModsCatalog.Init();
            var catalog = ModsCatalog.CatalogByName;

            // The unpacked mod's entry keeps its folder path when saved, and the file gets an
            // unpacked_mod element.
            ModsCatalog.SetModsConfig(new List<XmlModEntry> { catalog["core"].ModEntry, catalog["foldermod"].ModEntry, catalog["packmod"].ModEntry });
            var mods = ModsCatalog.GetModsFromConfig(new[] { GameModType.ClientServer }, out var coreMod, false);

            Assert.Equal(new[] { "core", "foldermod" }, mods.Select(m => m.Id));
            Assert.True(mods[1].IsUnpackedMod);
            Assert.Equal(this.folder["dynamic/Mods/foldermod"], ModsCatalog.GetCurrentModsConfig()[1].FullPath);
            Assert.Contains("<unpacked_mod>", File.ReadAllText(PathHelper.ModsConfigFilePath));
        }

        /// <summary>
        /// Builds header.xml content; modtype is written as the given number.
        /// </summary>
        private static string Header(string id, string version, int modType)
        {
            return $"<mod><id>{id}</id><title>{id}</title><author>a</author><description>d</description><version>{version}</version>"
                   + $"<updated>2020-01-01</updated><modtype>{modType}</modtype></mod>";
        }
    }
}
