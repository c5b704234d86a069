using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelnoFen.GameEngine.Common;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading;
using Xunit;

// The tool keeps process-wide state (settings path, hidden languages): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoFen.ModsLocalizationUtility.Tests
{
    /// <summary>
    /// A small Core folder made for one test: languages en_us and de, data XMLs, UI strings, a
    /// script and a topic (a script with its XML). The tool's settings go to the same folder.
    /// </summary>
    public sealed class CoreFolder : IDisposable
    {
        public readonly string Data;

        public readonly string Root;

        public CoreFolder()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "core_" + Guid.NewGuid().ToString("N"));
            this.Data = Path.Combine(this.Root, "data") + Path.DirectorySeparatorChar;
            Constants.DataPathDynamicAbsolute = this.Root;

            this.Write("languages/language_en_us.xml", "<language><header><id>language.en_us</id></header></language>");
            this.Write("languages/language_de.xml", "<language><header><id>language.de</id></header></language>");
            this.Write("languages/localization/ui.en_us.txt", "ui_ok: OK\nui_quit: Quit\n");
            this.Write("languages/localization/ui.de.txt", "ui_ok: Gut\nui_gone: Weg\n");
            this.Write(
                "items/items.xml",
                "<items>\n  <item><id>Big Gun</id><title>Big Gun</title></item>\n"
                + "  <item><id>Pig Gun</id><title>Pig Gun</title><description>$pig_desc</description></item>\n</items>");
            this.Write("items/localization/items.en_us.txt", "$pig_desc: Pink \\\"pig\\\"\n");
            this.Write("items/localization/items.de.txt", "$pig_desc: Rosa Schwein\n");
            this.Write("items/ship.xml", "<ship><title>Ship</title></ship>");
            this.Write(
                "scripts/s.js",
                "function f() {\n    game.SendNotification(player, \"Alert\", \"Enemy near\");\n    topic.AddPhrase(\"Go\");\n}\n");
            this.Write("topics/t.js", "topic.AddPhrase($p0001); // Existing\ntopic.AddPhrase(\"Hi there\");\n");
            this.Write("topics/t.xml", "<topic><title>$t_title</title></topic>");
            // $p0002 is in the .txt only: no call of the script uses it.
            this.Write("topics/localization/t.en_us.txt", "$p0001: Existing\n$p0002: Orphan\n$t_title: Topic title\n");
            this.Write("topics/localization/t.de.txt", "$t_title: Thema\n");
        }

        /// <summary>
        /// Every row of every tab.
        /// </summary>
        public static TableLocalizationEntry[] All(List<TableLocalizationEntry>[] tabs)
        {
            return tabs.SelectMany(t => t).ToArray();
        }

        /// <summary>
        /// Checks a tab's rows as "path|key|en_us|de", in any order.
        /// </summary>
        public static void AssertRows(IEnumerable<TableLocalizationEntry> rows, params string[] expected)
        {
            Assert.Equal(
                expected.OrderBy(r => r, StringComparer.Ordinal),
                rows.Select(r => $"{r.FileLocalPath}|{r.Key}|{r.Translations["en_us"]}|{r.Translations["de"]}")
                    .OrderBy(r => r, StringComparer.Ordinal));
        }

        public static TableLocalizationEntry Row(IEnumerable<TableLocalizationEntry> rows, string key)
        {
            return rows.Single(r => r.Key == key);
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }

        /// <summary>
        /// The rows of the four tabs, loaded as the main window loads them.
        /// </summary>
        public List<TableLocalizationEntry>[] Load()
        {
            return ModsLocalizationDataLoader.Load(this.Data, out _);
        }

        public string Read(string dataPath)
        {
            return File.ReadAllText(Path.Combine(this.Data, dataPath));
        }

        public void Write(string dataPath, string content)
        {
            var path = Path.Combine(this.Data, dataPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
    }
}
