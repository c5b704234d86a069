/*
 * Writes a temp core folder with language definitions, localizable unit XML, a script and UI text
 * files. Tests then cover language definition loading and its error report, XElementWrapper
 * conversions, LocalizationProvider lookup, fallback and formatting, and the localizing of XML
 * data and scripts. The constructor creates the file system and XML providers that each test uses,
 * and Dispose closes the file system before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.Mods;
using BelnoFen.GameEngine.Common.VirtualFileSystem;
using BelnoFen.GameEngine.Common.Xml;
using BelnoFen.GameEngine.Common.Xml.Exceptions;
using Xunit;

namespace BelnoFen.Tests.Library
{
    /// <summary>
    /// Runs the localization and XML data parts over a small core folder, set up as a game's start-up
    /// does: the file system provider in Global and the system language.
    /// </summary>
    public class LocalizationTests : IDisposable
    {
        /// <summary>
        /// Holds the files written by Write and removes them in Dispose.
        /// </summary>
        private readonly TempFolder folder = new TempFolder();

        private readonly IFileSystemProvider fileSystem;

        /// <summary>
        /// Reads XML files below data/; one test later checks that its documents were rewritten in
        /// place.
        /// </summary>
        private readonly XmlFilesProvider xmlFiles;

        public LocalizationTests()
        {
            // The language files test the base-language rules: en_us has no data node, de_de has
            // an empty base list and de_ch names de_de. The badlanguages folder holds one file per
            // case the parser must handle. Unit and script texts are split between an en_us file
            // beside the source and a de_de file in a localization subfolder.
            var core = this.folder.Write(
                "core",
                "data/languages/language.en_us.xml", Language("en_us", null),
                "data/languages/language.de_de.xml", Language("de_de", ""),
                "data/languages/language.de_ch.xml", Language("de_ch", "de_de"),
                "data/badlanguages/language.fr_fr.xml", "<language>\n<header><id>language.fr_fr</id></header>\n</language>",
                "data/badlanguages/language.it_it.xml", Language("xx_xx", ""),
                "data/badlanguages/language.es_es.xml", "<language><header><id>language.es_es</id><enabled>0</enabled></header></language>",
                "data/badlanguages/language.pt_pt.xml", "<language><header>\n<id>language.pt_pt</id>\n<enabled>yes</enabled></header></language>",
                "data/units/archer.xml",
                "<unit><header><id>archer</id><title>$archer_title</title></header><data>\n"
                + "<name>\n\t$archer_title\n</name><nick>$archer_title_long</nick><taunts>$archer_taunts</taunts><hint>x</hint></data></unit>",
                "data/units/archer.en_us.txt",
                "$archer_title: Archer\n$archer_title_long: The Archer\n$archer_taunts: \"Ha\", \"Ho\"\ndata.hint: A hint\n",
                "data/units/localization/archer.de_de.txt", "$archer_title: Bogenschuetze",
                "scripts/quest/intro.lua", "say(\"$hello\")",
                "scripts/quest/intro.en_us.txt", "$hello: Hello\n$bye: Bye",
                "scripts/quest/localization/intro.de_de.txt", "$hello: Hallo",
                "localization/ui.en_us.txt", "title: Hello\ngreet: Hi %name%, you have %count% items\n",
                "localization/ui.de_de.txt", "title: Hallo",
                "localization/ui.de_ch.txt", "bye: Tschuess");

            // Only warnings and above reach the console.
            Global.Logger = new ConsoleLogger(LogSeverity.Warning);
            Global.SetupSystemLanguage();
            this.fileSystem = FileSystemProviderFactory.CreateProvider(core, new string[0], false);
            // The provider is set in Global as well as kept in a field; the providers under test
            // are also given it directly.
            Global.FileSystemProvider = this.fileSystem;
            this.xmlFiles = new XmlFilesProvider(this.fileSystem, "data/");
        }

        public void Dispose()
        {
            // The file system is disposed before the folder it reads from is deleted.
            this.fileSystem.Dispose();
            this.folder.Dispose();
        }

        [Fact]
        public void LanguagesProviderReadsDefinitionsWithBaseLanguages()
        {
            var languages = new XmlLanguagesProvider("data/languages/", this.xmlFiles);

            Assert.True(languages.IsLoadedWithoutErrors);
            // Keys are sorted because the dictionary's order is not part of the check.
            Assert.Equal(new[] { "language.de_ch", "language.de_de", "language.en_us" }, languages.Languages.Keys.OrderBy(k => k));
            // en_us is put ahead of the bases a file names. de_ch lists de_de and gets en_us
            // before it, and de_de's empty list becomes en_us alone.
            Assert.Equal(new[] { "en_us", "de_de" }, languages.Languages["language.de_ch"].BaseLanguages);
            Assert.Equal(new[] { "en_us" }, languages.Languages["language.de_de"].BaseLanguages);
            Assert.Null(languages.Languages["language.en_us"].BaseLanguages);
            Assert.Equal("Deutsch de_ch", languages.Languages["language.de_ch"].Title);
        }

        [Fact]
        public void LanguagesParserReportsEachBadFileWithItsPlace()
        {
            var languages = new XmlLanguagesProvider("data/badlanguages/", this.xmlFiles);

            Assert.False(languages.IsLoadedWithoutErrors);
            // The disabled file is left out without an error; the one with a wrong id stays.
            Assert.Equal(new[] { "language.xx_xx" }, languages.Languages.Keys);
            var report = languages.LoadingErrorReport;
            Assert.Contains("data/badlanguages/language.fr_fr.xml\" > language line 1:", report);
            Assert.Contains("Required child node \"data\" not found", report);
            // An enabled value of "yes" fails on the line where the enabled element stands.
            Assert.Contains("data/badlanguages/language.pt_pt.xml\" > language > header > enabled line 3:", report);
            Assert.Contains("In-file ID (language.xx_xx) is not same as filename", report);
        }

        [Fact]
        public void WrapperConvertersReadTypedValues()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE a comma is the decimal separator, yet 1.5 must still read as 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var el = new XElementWrapper(
                    XElement.Parse("<unit><speed>1.5</speed><on>1</on><type>4</type><bad>9</bad><empty/></unit>"));

                Assert.Equal(1.5f, el.Element("speed").ToFloat());
                Assert.True(el.Element("on").ToBool());
                // Element on a missing child returns a wrapper without throwing, and the typed
                // reader with a default then gives that default.
                Assert.True(el.Element("missing").ToBoolWithDefault(true));
                // Numbers are read as enum values. 4 gives Localization here and Thursday for
                // DayOfWeek, and 9 gives the default.
                Assert.Equal(XmlModDescription.GameModType.Localization, el.Element("type").ToEnumWithDefault(XmlModDescription.GameModType.Server));
                Assert.Equal(XmlModDescription.GameModType.Server, el.Element("bad").ToEnumWithDefault(XmlModDescription.GameModType.Server));
                Assert.Equal(DayOfWeek.Thursday, el.Element("type").ToEnumWithDefault(DayOfWeek.Sunday));
                Assert.Equal("none", el.Element("empty").ToStringWithDefaultIfEmpty("none"));
                Assert.Throws<FormatException>(() => el.Element("speed").ToBool());
                // Only going deeper from the missing element throws. The message names the missing
                // node, and XmlPath gives the parent it was looked for under.
                var exception = Assert.Throws<XElementNotFoundException>(() => el.Element("missing").Element("inner"));
                Assert.Equal("Required child node \"missing\" not found", exception.Message);
                Assert.Equal("unit", exception.XmlPath);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ProviderFallsBackKeyByKeyAndFormats()
        {
            var languages = new XmlLanguagesProvider("data/languages/", this.xmlFiles).Languages.Values;

            // No XML provider is given, so this test checks only text lookup.
            var localization = new LocalizationProvider("de_ch", this.fileSystem, null, languages, "localization/", new string[0], out var resultLanguage);

            Assert.Equal("de_ch", resultLanguage);
            // A key is the file name and the key joined by a dot, matched without regard to case.
            // de_ch lacks title, so the lookup falls back to de_de's Hallo.
            Assert.Equal("Hallo", localization.Get("UI.Title"));
            // bye exists only in de_ch.
            Assert.Equal("Tschuess", localization.Get("ui.bye"));
            // A key missing in every language gives UNLOCALIZED__ followed by the key.
            Assert.Equal("UNLOCALIZED__ui.missing", localization.Get("ui.missing"));
            // Placeholders between percent signs are filled from the anonymous object's
            // properties.
            Assert.Equal("Hi Ann, you have 3 items", localization.Format("ui.greet", new { name = "Ann", count = 3 }));
            // A dictionary without count leaves that placeholder as it was.
            Assert.Equal(
                "Hi Bob, you have %count% items",
                localization.Format("ui.greet", new Dictionary<string, string> { { "name", "Bob" } }));
            // With a resolver, a placeholder that looks like a call is handed to the resolver
            // whole, while plain %n% takes the value.
            Assert.Equal("[ui.Get(x)] 1", LocalizationProvider.Substitute("%ui.Get(x)% %n%", 1, f => "[" + f + "]"));
        }

        [Theory]
        [InlineData("xx", "de_de", "de_de")]
        [InlineData("", "yy", "en_us")]
        public void UnknownLanguageFallsBackToSystemThenDefault(string language, string systemLanguage, string expected)
        {
            var languages = new XmlLanguagesProvider("data/languages/", this.xmlFiles).Languages.Values;
            // Global.SystemLanguage is static, so each case sets it before creating the provider.
            Global.SystemLanguage = systemLanguage;

            // xx is unknown and falls back to the system language de_de; an empty request with an
            // unknown system language yy falls back to en_us.
            new LocalizationProvider(language, this.fileSystem, null, languages, "localization/", new string[0], out var resultLanguage);

            Assert.Equal(expected, resultLanguage);
        }

        /// <summary>
        /// Without a resolver, a null value gives UNLOCALIZED for each placeholder. A non-null
        /// value fills every plain placeholder whatever its name, and a call-like placeholder
        /// becomes UNLOCALIZED__ followed by its text.
        /// </summary>
        [Theory]
        [InlineData("%a% and %b%", null, "UNLOCALIZED and UNLOCALIZED")]
        [InlineData("%n% of %max%", 2.5, "2.5 of 2.5")]
        [InlineData("%ui.Get(x)%!", "s", "UNLOCALIZED__ui.Get(x)!")]
        [InlineData("no placeholder", "s", "no placeholder")]
        public void SubstituteFillsPlaceholders(string format, object value, string expected)
        {
            Assert.Equal(expected, LocalizationProvider.Substitute(format, value));
        }

        [Fact]
        public void LocalizesXmlsAndScriptsOfTheDataFolder()
        {
            var languages = new XmlLanguagesProvider("data/languages/", this.xmlFiles).Languages;

            // With the XML provider passed in, the loaded data files are rewritten with the de_ch
            // texts.
            new LocalizationProvider("de_ch", this.fileSystem, this.xmlFiles, languages.Values, "localization/", new string[0], out _);

            var unit = this.xmlFiles.GetFile("data/units/archer.xml").XDocument.Root;
            // archer_title exists in de_de only, so the de_ch chain takes it from there.
            Assert.Equal("Bogenschuetze", unit.Element("header").Element("title").Value);
            // The key is found despite the newline and tab around it.
            Assert.Equal("Bogenschuetze", unit.Element("data").Element("name").Value);
            // The long title exists only in en_us.
            Assert.Equal("The Archer", unit.Element("data").Element("nick").Value);
            // A list value becomes one localized child element per item.
            Assert.Equal(new[] { "Ha", "Ho" }, unit.Element("data").Element("taunts").Elements("localized").Select(e => e.Value));
            // The data.hint text, keyed by element path rather than by a $ key in the XML,
            // replaces the x.
            Assert.Equal("A hint", unit.Element("data").Element("hint").Value);
            Assert.Equal("de_ch", this.xmlFiles.CurrentLanguage);

            // Script texts come from the file beside the script and from its localization
            // subfolder, resolved along the de_ch language chain.
            var script = ScriptsLocalizationUtility.GetScriptLocalizationDictionary(languages["language.de_ch"], this.fileSystem, "scripts/quest/intro.lua");
            Assert.Equal("Hallo", script["$hello"].Text);
            // bye exists only in the en_us file.
            Assert.Equal("Bye", script["$bye"].Text);
        }

        /// <summary>
        /// Builds a language file: a null base list leaves out the data node, and an empty one
        /// writes an empty base_language.
        /// </summary>
        private static string Language(string code, string baseLanguages)
        {
            return $"<language><header><id>language.{code}</id><title>Deutsch {code}</title></header>"
                   + (baseLanguages == null ? string.Empty : $"<data><base_language>{baseLanguages}</base_language></data>")
                   + "</language>";
        }
    }
}
