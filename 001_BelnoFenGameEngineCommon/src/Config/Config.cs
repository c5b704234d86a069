/*
 * Stores game settings keyed by boxed enum members, with every value held as a string in three
 * dictionaries: persisted values, temporary overrides and defaults. The setup order is fixed:
 * SetupSettingsEnumTypes registers the enum types, SetDefaultSettings builds and checks the
 * defaults, and only then can LoadSettings read the XML file and fill gaps from the defaults. Each
 * enum type maps to one XML section, named from its type name in lowercase with "settings"
 * removed, and each member maps to one element inside that section. Reads check temporary
 * overrides before persisted values, and SaveSettings writes only the persisted ones.
 */
namespace BelnoFen.GameEngine.Common.Config
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Xml.Linq;

    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Xml;

    /// <summary>
    /// Concrete configs supply the defaults through GetDefaultSettings and register their enum
    /// types before anything is loaded.
    /// </summary>
    public abstract class Config
    {
        // can be changed only when other logic won't build previous file version again
        private const int SettingsFileVersion = 10;

        /// <summary>
        /// Relative name; FilePath resolves it under the dynamic data folder on every access.
        /// </summary>
        public readonly string SettingsFileName;

        /// <summary>
        /// Persisted values, keyed by enum members. These are the only values SaveSettings writes
        /// and the ones LoadSettings rebuilds.
        /// </summary>
        protected readonly IDictionary<object, string> Settings = new Dictionary<object, string>();

        /// <summary>
        /// Overrides that GetSetting checks first and that are never saved; a non-temporary
        /// SetSetting on the same key removes its entry.
        /// </summary>
        protected readonly IDictionary<object, string> TempSettings = new Dictionary<object, string>();

        /// <summary>
        /// Replaced as a whole by SetDefaultSettings, and read by ResetSettingsToDefaultValues,
        /// SetMissedSettings and SetSettingToDefault.
        /// </summary>
        protected IDictionary<object, string> DefaultSettings = new Dictionary<object, string>();

        protected Config(string fileName)
        {
            this.SettingsFileName = fileName;
        }

        public string FilePath => PathHelper.GetAbsolutePathAtDynamicData(this.SettingsFileName);

        /// <summary>
        /// Must be non-empty before LoadSettings, which throws otherwise, and before
        /// SetDefaultSettings, which iterates it.
        /// </summary>
        public Type[] SettingsEnumTypes { get; private set; }

        /// <summary>
        /// The setter is a non-temporary SetSetting, so assigning through the indexer also drops
        /// any temporary override for that key.
        /// </summary>
        public string this[object setting]
        {
            get => this.GetSetting(setting);

            set => this.SetSetting(setting, value);
        }

        /// <summary>
        /// Puts an underscore before an uppercase letter only when the previous character is not
        /// uppercase, then lowercases the result. "MaxFrameRate" becomes "max_frame_rate", but
        /// "UIScale" becomes "uiscale" because a run of capitals is not split. An empty string
        /// returns empty.
        /// </summary>
        public static string ConvertCamelcaseToUnderscores(string key)
        {
            var sb = new StringBuilder(key.Length);
            for (var i = 0; i < key.Length; i++)
            {
                var c = key[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]))
                {
                    sb.Append('_')
                      .Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString()
                     .ToLowerInvariant();
        }

        /// <summary>
        /// Drops every underscore and uppercases the first character and each character that
        /// follows an underscore; all other characters are left as they are. "max_frame_rate"
        /// becomes "MaxFrameRate", while "uiscale" becomes "Uiscale", so this is not an exact
        /// inverse of the method above.
        /// </summary>
        public static string ConvertUnderscoresToCamelcase(string key)
        {
            var sb = new StringBuilder(key.Length);

            var nextChanged = true;
            foreach (var c in key)
            {
                if (c == '_')
                {
                    nextChanged = true;
                }
                else if (nextChanged)
                {
                    nextChanged = false;
                    sb.Append(char.ToUpperInvariant(c));
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the merged dictionary of explicit and attribute defaults and returns the string
        /// dictionary that becomes DefaultSettings. It must hold every registered enum member, or
        /// SetDefaultSettings throws.
        /// </summary>
        public abstract Dictionary<object, string> GetDefaultSettings(IDictionary<object, object> newDefaultSettings);

        /// <summary>
        /// SetSetting stores bools as "1" or "0", so only "1" reads as true. A missing setting
        /// gives false, and a value that is not a byte makes byte.Parse throw.
        /// </summary>
        public bool GetBool(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            if (settingValue == null)
            {
                return false;
            }

            return byte.Parse(settingValue) == 1;
        }

        /// <summary>
        /// A missing setting returns null here, and byte.Parse then throws.
        /// </summary>
        public ushort GetByte(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            return byte.Parse(settingValue);
        }

        public double GetDouble(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            // Invariant culture, so "0.5" parses the same way under any system locale.
            return double.Parse(settingValue, CultureInfo.InvariantCulture);
        }

        public T GetEnum<T>(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            // The last argument makes the parse ignore case, so "high" and "High" give the same
            // member.
            return (T)Enum.Parse(typeof(T), settingValue, true);
        }

        /// <summary>
        /// A temporary override wins over the persisted value. An unknown key is logged and returns
        /// null, which makes every typed getter except GetBool throw on parse.
        /// </summary>
        public string GetSetting(object settingName)
        {
            string settingValue;
            if (this.TempSettings.TryGetValue(settingName, out settingValue))
            {
                return settingValue;
            }

            if (this.Settings.TryGetValue(settingName, out settingValue))
            {
                return settingValue;
            }

            Global.Logger.Write("Unknown setting: " + settingName, LogSeverity.Error);
            return null;
        }

        public float GetSingle(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            return float.Parse(settingValue, CultureInfo.InvariantCulture);
        }

        public ushort GetUInt16(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            return ushort.Parse(settingValue);
        }

        public uint GetUInt32(object settingName)
        {
            var settingValue = this.GetSetting(settingName);
            return uint.Parse(settingValue);
        }

        /// <summary>
        /// Returns false when the file is missing, in which case defaults are written to a new
        /// file, and when the version differs, in which case defaults stay in memory only. Returns
        /// true after a normal parse, and also after an exception has reset everything to defaults.
        /// </summary>
        public bool LoadSettings()
        {
            if (this.SettingsEnumTypes == null || this.SettingsEnumTypes.Length == 0)
            {
                throw new Exception("SettingsEnumTypes not set!");
            }

            // Cleared first so that values from an earlier load cannot survive into this one.
            this.Settings.Clear();

            if (!File.Exists(this.FilePath))
            {
                Global.Logger.Write("Settings file not found, creating new one", LogSeverity.Important);
                this.ResetSettingsToDefaultValues();
                this.SaveSettings();
                return false;
            }

            try
            {
                var xRoot = XDocument.Load(this.FilePath)
                                     .Root;
                var version = xRoot.Attribute("version")
                                   .ToStringWithDefault();
                // Compared as strings, so the attribute must read exactly "10" for
                // SettingsFileVersion 10.
                if (!SettingsFileVersion.ToString(CultureInfo.InvariantCulture)
                                        .Equals(
                                            version,
                                            StringComparison.InvariantCultureIgnoreCase))
                {
                    Global.Logger.Write("Settings file is obsolete, creating new one", LogSeverity.Important);
                    this.ResetSettingsToDefaultValues();
                    return false;
                }

                foreach (var xGroup in xRoot.Elements())
                {
                    // Matches a section to enum types by the same rule SaveSettings uses to name
                    // sections, so a type called GraphicsSettings matches the element <graphics>.
                    var enumSettingsFoundForSection = this.SettingsEnumTypes.Where(
                                                              t => t.Name.ToLowerInvariant()
                                                                    .Replace(
                                                                        "settings",
                                                                        string.Empty)
                                                                    .Equals(xGroup.Name.LocalName))
                                                          .ToList();
                    // Only logged and never skipped: with no matching types, every element inside
                    // the section is then reported as an unknown setting.
                    if (!enumSettingsFoundForSection.Any())
                    {
                        Global.Logger.Write(
                            "Settings parsing error: unknown setting section: " + xGroup.Name,
                            LogSeverity.Important);
                    }
                    
                    foreach (var xNode in xGroup.Elements())
                    {
                        // Underscores are removed before the member lookup, so the saved name
                        // "max_frame_rate" becomes "maxframerate", which the case-insensitive
                        // Enum.Parse resolves to a member such as MaxFrameRate.
                        var nodeName = xNode.Name.LocalName.Replace("_", string.Empty);
                        var foundEnum = false;
                        // The same element can match members in several enum types of one section,
                        // and each match receives the value.
                        foreach (var enumSettingsType in enumSettingsFoundForSection)
                        {
                            if (!enumSettingsType.IsDefined(nodeName, true))
                            {
                                continue;
                            }

                            var settingsTag = Enum.Parse(enumSettingsType, nodeName, true);

                            // Plain elements give their text; elements with children give their
                            // inner markup, which SaveSettings parses back into elements.
                            string input = GetNodeXmlContentString(xNode);

                            this.SetSetting(settingsTag, input);
                            foundEnum = true;
                        }

                        if (!foundEnum)
                        {
                            Global.Logger.Write(
                                "Settings parsing error: unknown setting: " + xGroup.Name + "_" + xNode.Name,
                                LogSeverity.Important);
                        }
                    }
                }

                Global.Logger.Write("The settings file loaded successfully", LogSeverity.Important);
            }
            catch (Exception e)
            {
                Global.Logger.Write(
                    "Exception while loading the settings file, creating new one. Exception message: " + e.Message,
                    LogSeverity.Important);
                this.ResetSettingsToDefaultValues();
            }

            // Adds defaults for keys the file did not contain, so every default key is present in
            // Settings after loading.
            this.SetMissedSettings();

            return true;
        }

        /// <summary>
        /// Writes persisted, temporary and default values, one "key: value" per line, at developer
        /// log severity.
        /// </summary>
        public void LogData()
        {
            Global.Logger.Write(
                string.Format(
                    "Config info: file \"{0}\"{1}{1}Current settings:{1}{2}{1}{1}Current temp settings:{1}{3}{1}{1}Default  settings:{1}{4}{0}",
                    this.FilePath,
                    Environment.NewLine,
                    this.Settings.Select(s => s.Key + ": " + s.Value)
                        .GetJoinedString(Environment.NewLine),
                    this.TempSettings.Select(s => s.Key + ": " + s.Value)
                        .GetJoinedString(Environment.NewLine),
                    this.DefaultSettings.Select(s => s.Key + ": " + s.Value)
                        .GetJoinedString(Environment.NewLine)),
                LogSeverity.Dev);
        }

        /// <summary>
        /// Temporary overrides are left untouched, so they still win over the restored defaults.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            this.Settings.Clear();

            foreach (var pair in this.DefaultSettings)
            {
                this.Settings.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Sections and the entries inside them are sorted alphabetically, so repeated saves of the
        /// same values give the same file. Every key is cast to Enum for its description, so only
        /// enum keys can be saved.
        /// </summary>
        public void SaveSettings()
        {
            var settings = new XElement(
                "settings",
                new XAttribute("version", SettingsFileVersion.ToString(CultureInfo.InvariantCulture)));

            // sort settings by group (enum type name) and name (enum value name)
            var settingsGroups = this.Settings.GroupBy(
                                         s => s.Key.GetType()
                                               .Name.ToLowerInvariant()
                                               .Replace("settings", string.Empty))
                                     .OrderBy(p => p.Key);
            foreach (var settingsGroup in settingsGroups)
            {
                // Section name comes from the key's enum type name, using the same transformation
                // LoadSettings matches on.
                var section = new XElement(settingsGroup.Key);

                foreach (var setting in settingsGroup.OrderBy(p => p.Key.ToString()))
                {
                    var nodeName = ConvertCamelcaseToUnderscores(setting.Key.ToString());
                    var description = ((Enum)setting.Key).GetDescription();
                    if (description != null)
                    {
                        // The description is written as an XML comment just above its element.
                        section.Add(new XComment(description));
                    }

                    var value = setting.Value;
                    // Any value containing '<' is treated as an XML fragment and wrapped in a root
                    // element so that several top-level elements can be parsed. A value that
                    // contains '<' but is not well-formed makes XElement.Parse throw.
                    if (value.Contains('<'))
                    {
                        // this is an xml node, let's parse it
                        section.Add(new XElement(nodeName, XElement.Parse("<root>" + value + "</root>").Elements()));
                    }
                    else
                    {
                        // a primitive setting value
                        section.Add(new XElement(nodeName, value));
                    }
                }

                settings.Add(section);
            }

            // The document is written to a side file first and then moved over the target, so a
            // write that fails part-way leaves the existing file as it was.
            var tempFile = this.FilePath + ".temp";
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), settings);
            doc.Save(tempFile);
            FileHelper.MoveFile(tempFile, this.FilePath, true);

            Global.Logger.Write("The configuration file saved successfully.", LogSeverity.Info);
        }

        /// <summary>
        /// Mutates the caller's dictionary: attribute defaults are added only for keys the caller
        /// did not supply, so explicit values take precedence. The method then rejects bool values,
        /// builds DefaultSettings through GetDefaultSettings and checks that every enum member has
        /// an entry.
        /// </summary>
        public void SetDefaultSettings(IDictionary<object, object> newDefaultSettings)
        {
            foreach (var settingsEnumType in this.SettingsEnumTypes)
            {
                this.AddDefaultValuesForSettingsEnumType(settingsEnumType, newDefaultSettings);
            }

            // Runs after attribute defaults are merged, so a [DefaultValue(true)] on a member also
            // throws here.
            foreach (var s in newDefaultSettings.ToList())
            {
                if (s.Value is bool)
                {
                    throw new Exception("Setting cannot be a bool value");
                }
            }

            this.DefaultSettings = this.GetDefaultSettings(newDefaultSettings);

            // GetFields also returns the enum's instance field, whose type is the underlying
            // integer, so IsEnum keeps only the member fields. These are static, so the argument
            // to GetValue is ignored.
            var defaultEnumValues = (from settingsEnumType in this.SettingsEnumTypes
                                     from p in settingsEnumType.GetFields()
                                     where p.FieldType.IsEnum
                                     select p.GetValue(0)).ToList();

            foreach (var defaultEnumValue in defaultEnumValues)
            {
                if (!this.DefaultSettings.ContainsKey(defaultEnumValue))
                {
                    throw new Exception("Missing setting: " + defaultEnumValue.GetType()
                                                                              .Name + "." + defaultEnumValue);
                }
            }
        }

        /// <summary>
        /// Null becomes an empty string and bools become byte 1 or 0, then every value is stored
        /// as invariant-culture text, as the getters parse it. For example, SetSetting(x, true)
        /// stores "1", which GetBool reads as true, and SetSetting(x, 0.5) stores "0.5" under any
        /// culture. A temporary write leaves the persisted value alone and is never saved.
        /// </summary>
        public void SetSetting(object settingName, object settingValue, bool isTemporary = false)
        {
            if (settingValue == null)
            {
                settingValue = string.Empty;
            }

            if (settingValue is bool)
            {
                settingValue = (bool)settingValue ? (byte)1 : (byte)0;
            }

            var dictionary = isTemporary ? this.TempSettings : this.Settings;

            if (dictionary.ContainsKey(settingName))
            {
                dictionary[settingName] = Convert.ToString(settingValue, CultureInfo.InvariantCulture);
            }
            else
            {
                dictionary.Add(settingName, Convert.ToString(settingValue, CultureInfo.InvariantCulture));
            }

            // Removing the override lets the value just written be visible through GetSetting.
            if (!isTemporary && this.TempSettings.ContainsKey(settingName))
            {
                // remove temp from the overriden setting
                this.TempSettings.Remove(settingName);
            }
        }

        /// <summary>
        /// Does nothing for a key with no default. A temporary override for the key is kept, so it
        /// still wins in GetSetting.
        /// </summary>
        public void SetSettingToDefault(object settingName)
        {
            if (!this.DefaultSettings.ContainsKey(settingName))
            {
                return;
            }

            if (this.Settings.ContainsKey(settingName))
            {
                this.Settings.Remove(settingName);
            }

            this.Settings.Add(settingName, this.DefaultSettings[settingName]);
        }

        /// <summary>
        /// Every type is checked before any is assigned, so a rejected call leaves the previous
        /// types in place. An empty array is accepted here but makes LoadSettings throw.
        /// </summary>
        public void SetupSettingsEnumTypes(params Type[] settingsEnumTypes)
        {
            foreach (var type in settingsEnumTypes)
            {
                if (!type.IsEnum)
                {
                    throw new Exception(type + " must be enum");
                }
            }

            this.SettingsEnumTypes = settingsEnumTypes;
        }

        private static string GetNodeXmlContentString(XElement xNode)
        {
            if (!xNode.HasElements)
            {
                return xNode.Value;
            }

            // The reader is positioned on the element itself so that ReadInnerXml returns only its
            // children's markup, without the element's own tags.
            using (var r = xNode.CreateReader())
            {
                r.MoveToContent();
                return r.ReadInnerXml();
            }
        }

        /// <summary>
        /// Only members marked [DefaultValue] contribute. The attribute's object value is stored as
        /// it is, and keys the caller already supplied are never overwritten.
        /// </summary>
        private void AddDefaultValuesForSettingsEnumType(Type enumType, IDictionary<object, object> newDefaultSettings)
        {
            var defaultValueAttribute = typeof(DefaultValueAttribute);
            foreach (var fieldInfo in enumType.GetFields())
            {
                if (!fieldInfo.FieldType.IsEnum)
                {
                    // not an enum field
                    continue;
                }

                var attribute =
                    fieldInfo.GetCustomAttributes(defaultValueAttribute, false)
                             .FirstOrDefault() as DefaultValueAttribute;

                if (attribute == null)
                {
                    continue;
                }

                var key = fieldInfo.GetValue(0);
                if (!newDefaultSettings.ContainsKey(key))
                {
                    newDefaultSettings.Add(key, attribute.Value);
                }
            }
        }

        /// <summary>
        ///     Sets missed settings to default values.
        /// </summary>
        private void SetMissedSettings()
        {
            // Only adds missing keys and never replaces a value read from the file.
            foreach (var pair in this.DefaultSettings)
            {
                if (!this.Settings.ContainsKey(pair.Key))
                {
                    this.Settings.Add(pair.Key, pair.Value);
                }
            }
        }
    }
}
