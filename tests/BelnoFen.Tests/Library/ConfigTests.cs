/*
 * Checks the engine's Config base class through TestConfig, a config with two settings enums. It
 * covers defaults from DefaultValue attributes and from code, the typed getters, saving to and
 * reloading from settings.xml, temporary values, a version change that resets the file, and number
 * storage that does not depend on culture. Each test class instance points
 * Constants.DataPathDynamicAbsolute at a fresh temp folder, where the config file is written, and
 * deletes that folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Config;
using Xunit;

namespace BelnoFen.Tests.Library
{
    /// <summary>
    /// Defaults come in several forms: a string for the bool and the double, an int, and an enum
    /// value. All of them read back through the typed getters.
    /// </summary>
    public enum GameSettings
    {
        /// <summary>
        /// The description is written into the saved file as an XML comment.
        /// </summary>
        [DefaultValue("1")]
        [Description("Play music")]
        Music,

        [DefaultValue(60)]
        MaxFrameRate,

        [DefaultValue("0.5")]
        Volume,

        [DefaultValue(QualityLevel.High)]
        Quality
    }

    public enum NetworkSettings
    {
        /// <summary>
        /// It has no DefaultValue attribute, so its default must come from the dictionary passed to
        /// SetDefaultSettings.
        /// </summary>
        ServerPort
    }

    public enum QualityLevel
    {
        Low,
        High
    }

    /// <summary>
    /// A game's config: its settings enums, attribute defaults and one default given in code.
    /// </summary>
    public class TestConfig : Config
    {
        public TestConfig(IDictionary<object, object> defaults = null)
            : base("settings.xml")
        {
            this.SetupSettingsEnumTypes(typeof(GameSettings), typeof(NetworkSettings));
            // Both enum types are registered before defaults are set; with no dictionary given,
            // the server port gets 27015 from code.
            this.SetDefaultSettings(defaults ?? new Dictionary<object, object> { { NetworkSettings.ServerPort, 27015 } });
        }

        public override Dictionary<object, string> GetDefaultSettings(IDictionary<object, object> newDefaultSettings)
        {
            // Values become strings with the invariant culture, so a fractional default keeps a
            // dot as its separator whatever the current culture.
            return newDefaultSettings.ToDictionary(p => p.Key, p => Convert.ToString(p.Value, CultureInfo.InvariantCulture));
        }
    }

    public class ConfigTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "belnofen_config_" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            // Constants is static, so every test replaces the path with its own folder.
            Constants.DataPathDynamicAbsolute = this.folder;
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SettingsLoadFromDefaultsPersistAndResetOnAVersionChange()
        {
            var config = new TestConfig();
            // With no file yet, LoadSettings returns false and writes a file from the defaults.
            Assert.False(config.LoadSettings());
            Assert.Contains("<!--Play music-->", File.ReadAllText(config.FilePath));
            Assert.True(config.GetBool(GameSettings.Music));
            Assert.Equal(60, config.GetUInt16(GameSettings.MaxFrameRate));
            Assert.Equal(0.5, config.GetDouble(GameSettings.Volume));
            Assert.Equal(QualityLevel.High, config.GetEnum<QualityLevel>(GameSettings.Quality));
            Assert.Equal(27015u, config.GetUInt32(NetworkSettings.ServerPort));

            config.SetSetting(GameSettings.Music, false);
            config.SetSetting(GameSettings.Quality, QualityLevel.Low);
            // A temporary value can be read at once but is not saved: the reloaded config shows 60
            // again.
            config.SetSetting(GameSettings.MaxFrameRate, 30, isTemporary: true);
            Assert.Equal(30, config.GetUInt16(GameSettings.MaxFrameRate));
            config.SaveSettings();

            var reloaded = new TestConfig();
            // An existing file with the current version loads, and LoadSettings returns true.
            Assert.True(reloaded.LoadSettings());
            Assert.False(reloaded.GetBool(GameSettings.Music));
            Assert.Equal(QualityLevel.Low, reloaded.GetEnum<QualityLevel>(GameSettings.Quality));
            Assert.Equal(60, reloaded.GetUInt16(GameSettings.MaxFrameRate));

            // Lowering the version number in the saved file makes the next load reject it, return
            // false and go back to the defaults.
            File.WriteAllText(config.FilePath, File.ReadAllText(config.FilePath).Replace("version=\"10\"", "version=\"9\""));
            var obsolete = new TestConfig();
            Assert.False(obsolete.LoadSettings());
            Assert.True(obsolete.GetBool(GameSettings.Music));
        }

        [Fact]
        public void SettingsSetUnderAnotherCultureReadBackTheSameAfterSaving()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma, yet the value must survive being saved
            // and read back.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var config = new TestConfig();
                config.LoadSettings();
                config.SetSetting(GameSettings.Volume, 0.25);
                Assert.Equal(0.25, config.GetDouble(GameSettings.Volume));
                config.SaveSettings();

                var reloaded = new TestConfig();
                reloaded.LoadSettings();
                // GetSingle reads the same stored text as 0.25f.
                Assert.Equal(0.25f, reloaded.GetSingle(GameSettings.Volume));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DefaultsMustCoverEveryKeyAndHoldNoBool()
        {
            // An empty dictionary leaves ServerPort without any default, and construction fails
            // with a message naming it.
            var missing = Assert.ThrowsAny<Exception>(() => new TestConfig(new Dictionary<object, object>()));
            Assert.Contains("Missing setting: NetworkSettings.ServerPort", missing.Message);
            // A bool given as a code default is refused even though every key is covered.
            Assert.ThrowsAny<Exception>(() => new TestConfig(new Dictionary<object, object> { { NetworkSettings.ServerPort, true } }));
        }
    }
}
