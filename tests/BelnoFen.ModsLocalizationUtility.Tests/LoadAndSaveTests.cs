/*
 * Runs the tool's load and save code against a fresh CoreFolder in each test and checks the rows
 * of the four tabs that come back. The save tests edit rows from Load, pass every row of every tab
 * through GetModifiedFilesGroups to Save, then load the folder again. Each save is therefore
 * judged by what a later load reads and by the raw text of the written files. One more test checks
 * that the exe's compiled resources hold the window that App.xaml names as its StartupUri.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;
using BelnoFen.ModsLocalizationUtility.Helpers;
using Xunit;

namespace BelnoFen.ModsLocalizationUtility.Tests
{
    public class LoadAndSaveTests
    {
        [Fact]
        public void Start_StartupUri_NamesAWindowTheExeHolds()
        {
            // App.xaml is loaded by a relative path, so it is looked up in the current directory
            // of the test run.
            var startupUri = XDocument.Load("App.xaml").Root.Attribute("StartupUri").Value;
            // App has no BAML of its own, so WPF resolves its StartupUri against the assembly's root.
            var path = new Uri(new Uri("http://application/"), startupUri).AbsolutePath.TrimStart('/');
            var exe = typeof(LocalizationSaveUtility).Assembly;
            // WPF keeps compiled XAML in the "<assembly name>.g.resources" manifest resource,
            // keyed by lower-case paths with a .baml extension; a StartupUri of, say,
            // Views/Main.xaml must appear there as views/main.baml.
            using (var resources = new ResourceReader(exe.GetManifestResourceStream(exe.GetName().Name + ".g.resources")))
            {
                Assert.Contains(
                    Path.ChangeExtension(path, ".baml").ToLowerInvariant(),
                    resources.Cast<DictionaryEntry>().Select(e => (string)e.Key));
            }
        }

        [Fact]
        public void Load_CoreFolder_GivesTheRowsOfTheFourTabs()
        {
            using (var core = new CoreFolder())
            {
                // A variable that two elements name is one row.
                core.Write("items/ship.xml", "<ship><title>Ship</title><description>$ship_desc</description><text>$ship_desc</text></ship>");
                var tabs = core.Load();

                // Extracted XML keys keep the id's letters lower-cased; ui_gone has no English text.
                CoreFolder.AssertRows(
                    tabs[0],
                    "items/items.xml|$big_gun_title|Big Gun|",
                    "items/items.xml|$pig_gun_title|Pig Gun|",
                    "items/items.xml|$pig_desc|Pink \\\"pig\\\"|Rosa Schwein",
                    "items/ship.xml|title|Ship|",
                    "items/ship.xml|$ship_desc||");
                // UI rows carry the path languages/ui.xml, though their texts come from the
                // ui.<language>.txt files; the set compared here is complete, so ui_gone, which
                // only the German file holds, gives no row at all.
                CoreFolder.AssertRows(tabs[1], "languages/ui.xml|ui_ok|OK|Gut", "languages/ui.xml|ui_quit|Quit|");
                CoreFolder.AssertRows(
                    tabs[2],
                    "topics/t.js|$p0001|Existing|",
                    "topics/t.js|$p0002|Orphan|",
                    "topics/t.js|topic.AddPhrase(): 2|Hi there|",
                    "topics/t.xml|$t_title|Topic title|Thema");
                CoreFolder.AssertRows(
                    tabs[3],
                    "scripts/s.js|game.SendNotification(): 2/1|Alert|",
                    "scripts/s.js|game.SendNotification(): 2/2|Enemy near|",
                    "scripts/s.js|topic.AddPhrase(): 3|Go|");

                // Two calls of one token on a line, each with its own text, get a key each.
                var script = CoreFolder.Row(tabs[3], "topic.AddPhrase(): 3").FileLocalizationData;
                var special = new SpecialScriptEntryDefinition("topic.AddPhrase", 0, 1);
                special.Parse(4, 60, "npc, \"One\"", script);
                special.Parse(4, 90, "npc, \"Two\"", script);
                Assert.Equal(
                    new[] { "One", "Two" },
                    script.Variables.Keys.Where(k => k.StartsWith("topic.AddPhrase(): 4"))
                          .Select(k => script.LocalizationFilesDictionary["en_us"].Dictionary[k].GetEditableText()));
            }
        }

        [Fact]
        public void Save_EditedRows_ReadBackWithTheirNewKeys()
        {
            using (var core = new CoreFolder())
            {
                var tabs = core.Load();
                // Only these five rows change, but all rows are handed on below, and
                // GetModifiedFilesGroups picks out what Save writes.
                CoreFolder.Row(tabs[0], "$pig_desc").Translations["de"] = "Rosa Ferkel";
                CoreFolder.Row(tabs[0], "title").Translations["en_us"] = "Big ship";
                CoreFolder.Row(tabs[1], "ui_quit").Translations["de"] = "Beenden";
                CoreFolder.Row(tabs[2], "topic.AddPhrase(): 2").Translations["de"] = "Hallo";
                CoreFolder.Row(tabs[3], "topic.AddPhrase(): 3").Translations["en_us"] = "Go now";

                LocalizationSaveUtility.Save(LocalizationSaveUtility.GetModifiedFilesGroups(CoreFolder.All(tabs)));

                tabs = core.Load();
                // items.xml is written because $pig_desc changed; the raw-text check further down
                // expects the extracted $big_gun_title in the XML, while ship.xml keeps its edited
                // title as plain text under the key title.
                CoreFolder.AssertRows(
                    tabs[0],
                    "items/items.xml|$big_gun_title|Big Gun|",
                    "items/items.xml|$pig_gun_title|Pig Gun|",
                    "items/items.xml|$pig_desc|Pink \\\"pig\\\"|Rosa Ferkel",
                    "items/ship.xml|title|Big ship|");
                CoreFolder.AssertRows(tabs[1], "languages/ui.xml|ui_ok|OK|Gut", "languages/ui.xml|ui_quit|Quit|Beenden");
                // The new topic key passes $p0002, which only the .txt holds; the XML's key stays.
                CoreFolder.AssertRows(
                    tabs[2],
                    "topics/t.js|$p0001|Existing|",
                    "topics/t.js|$p0002|Orphan|",
                    "topics/t.js|$p0003|Hi there|Hallo",
                    "topics/t.xml|$t_title|Topic title|Thema");
                // Saving s.js gives a variable to every literal in the file, not only to the
                // edited one: notifications take $n keys and phrases $p keys. Numbering is per
                // file, so s.js gets its own $p0001 beside the one in t.js.
                CoreFolder.AssertRows(
                    tabs[3],
                    "scripts/s.js|$n0001|Alert|",
                    "scripts/s.js|$n0002|Enemy near|",
                    "scripts/s.js|$p0001|Go now|");
                // A rewritten call ends with a comment that joins its texts with ": ".
                Assert.Contains("game.SendNotification(player, $n0001, $n0002); // Alert: Enemy near", core.Read("scripts/s.js"));
                Assert.Contains("topic.AddPhrase($p0001); // Go now", core.Read("scripts/s.js"));
                Assert.Contains("<item><id>Big Gun</id><title>$big_gun_title</title></item>", core.Read("items/items.xml"));
                Assert.Contains("<ship><title>Big ship</title></ship>", core.Read("items/ship.xml"));
            }
        }

        [Fact]
        public void ForceSave_EveryRow_KeepsEveryText()
        {
            using (var core = new CoreFolder())
            {
                // A second call on one line stays a call of its own.
                core.Write("scripts/s.js", core.Read("scripts/s.js").Replace("(\"Go\");", "(\"Go\"); topic.AddPhrase(\"Stop\");"));
                var tabs = core.Load();
                var texts = Texts(CoreFolder.All(tabs));
                // Every row is marked modified, as if each one had been edited, so the save covers
                // all of them.
                foreach (var row in CoreFolder.All(tabs))
                {
                    row.IsModified = true;
                }

                LocalizationSaveUtility.Save(LocalizationSaveUtility.GetModifiedFilesGroups(CoreFolder.All(tabs)));

                Assert.Equal(texts, Texts(CoreFolder.All(core.Load())));
                // t.js keeps $p0001, the key it already had, and lines end in CRLF; for s.js the
                // assertion expects the two calls that shared a line on two lines, each with its
                // own key and comment.
                Assert.Contains("topic.AddPhrase($p0001); // Existing\r\n", core.Read("topics/t.js"));
                Assert.Contains("topic.AddPhrase($p0001); // Go\r\ntopic.AddPhrase($p0002); // Stop\r\n", core.Read("scripts/s.js"));
            }
        }

        /// <summary>
        /// Each row's path and translations, without its key, which a save may give anew.
        /// </summary>
        private static string[] Texts(TableLocalizationEntry[] rows)
        {
            // Translations are ordered by language so the order of the dictionary does not matter;
            // a row of s.js with de empty and en_us Go gives "scripts/s.js||Go", because de sorts
            // before en_us.
            return rows.Select(r => r.FileLocalPath + "|" + string.Join("|", r.Translations.OrderBy(t => t.Key).Select(t => t.Value)))
                       .OrderBy(t => t, System.StringComparer.Ordinal)
                       .ToArray();
        }
    }
}
