/*
 * Resolves a requested language to a language definition and builds one case-insensitive
 * key-to-entry dictionary for it from the .txt files of the localization folder, reading base
 * languages first. If the requested language is unknown it falls back to the system language, then
 * to the default. The constructor does all loading in a fixed order: it resolves and caches the
 * dictionary, records the resolved language, then, when an XML provider is given, localizes every
 * game XML with the same definition. Get and Format look keys up in that cached dictionary and
 * never return null. Format then passes the text to Substitute, which fills %name% placeholders
 * from a value or an object and %func(...)% placeholders through a callback.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Localization.Entries;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;
    using BelnoFen.GameEngine.Common.Xml;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization;

    public class LocalizationProvider
    {
        /// <summary>
        /// Every plain placeholder receives this text when Substitute is given a null object.
        /// </summary>
        private const string Unlocalized = "UNLOCALIZED";

        /// <summary>
        /// Matches either %name% (letters, digits, dots and underscores) or %func(args)%, where
        /// func is letters and dots and args run lazily up to the first ')' that is followed by
        /// '%'; in "Hi %player.name%, %ui.Get(x)%" both placeholders match.
        /// </summary>
        private static readonly Regex LocalizationRegexExpression =
            new Regex(
                @"\%(([a-zA-Z\.]+\(.*?\))|([a-zA-Z\._0-9]+))\%",
                RegexOptions.Compiled);

        /// <summary>
        /// Dictionary of the resolved language; it is the same instance stored in
        /// loadedLanguagesDictionaries under currentLanguage, and its keys compare ignoring case.
        /// </summary>
        private readonly Dictionary<string, BaseLocalizationEntry> currentLanguageDictionary;

        private readonly XmlLanguageDefinition currentLanguageXmlDefinition;

        /// <summary>
        /// All known definitions; the requested, fallback and base languages are all looked up here
        /// by the ID 'language.&lt;code&gt;'.
        /// </summary>
        private readonly ICollection<XmlLanguageDefinition> languageDefinitions;

        /// <summary>
        /// Cache of built dictionaries keyed by resolved LanguageID; LoadLanguageDictionary returns
        /// an existing entry instead of building it again.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, BaseLocalizationEntry>>
            loadedLanguagesDictionaries = new Dictionary<string, Dictionary<string, BaseLocalizationEntry>>();

        /// <summary>
        /// Always holds the resolved LanguageID, never the requested code.
        /// </summary>
        private string currentLanguage;

        public LocalizationProvider(
            string language,
            IFileSystemProvider fileSystemProvider,
            XmlFilesProvider xmlFilesProvider,
            ICollection<XmlLanguageDefinition> languageDefinitions,
            string localizationDataPath,
            string[] ignoreExtraVariablesInFolders,
            out string resultLanguage)
        {
            // Checked up front because FindLanguageDefinitionFile falls back to
            // Global.SystemLanguage when the requested language has no definition.
            if (string.IsNullOrEmpty(Global.SystemLanguage))
            {
                throw new Exception("Global SystemLanguage is null");
            }

            // Normalized by the same provider so that the StartsWith test in
            // XmlLocalizationUtility.LocalizeXmls compares paths written in the same form.
            ignoreExtraVariablesInFolders = ignoreExtraVariablesInFolders
                .Select(fileSystemProvider.NormalizePath)
                .ToArray();

            // Every .txt file in the localization folder is gathered once; PopulateDictionary
            // later keeps only those ending in .<language>.txt.
            var txtFiles = fileSystemProvider.GetFolder(localizationDataPath, ".txt");

            // Must be assigned before LoadLanguageDictionary runs, because that method searches
            // these definitions.
            this.languageDefinitions = languageDefinitions;

            // language is passed by ref and comes back as the resolved LanguageID; for example, an
            // unknown 'xx' with system language 'de' comes back as 'de'.
            var currentLanguageDictionary =
                this.LoadLanguageDictionary(ref language, fileSystemProvider, txtFiles, out this.currentLanguageXmlDefinition);

            resultLanguage = language;
            this.currentLanguage = language;
            this.currentLanguageDictionary = currentLanguageDictionary;

            Global.Logger.Write("Current language: " + language, LogSeverity.Warning);

            // With no XML provider only the text dictionary is loaded, and no game XML is changed.
            if (xmlFilesProvider != null)
            {
                // Uses the resolved definition, so XML files get the same language and base
                // languages as Get and Format.
                XmlLocalizationUtility.LocalizeXmls(
                    this.currentLanguageXmlDefinition,
                    fileSystemProvider,
                    xmlFilesProvider,
                    ignoreExtraVariablesInFolders,
                    out var totalLocalizedFiles);

                Global.Logger.Write(
                    string.Format(
                        "Localization: total {0} XML files localized",
                        totalLocalizedFiles),
                    LogSeverity.Warning);
            }
        }

        public string CurrentLanguage => this.currentLanguage;

        public XmlLanguageDefinition CurrentLanguageXmlDefinition => this.currentLanguageXmlDefinition;

        /// <summary>
        /// Returns format with its placeholders replaced. A null object gives 'UNLOCALIZED', a
        /// string is used as is, and a primitive is converted with the invariant culture; in these
        /// three cases every plain placeholder gets that one value. Any other object is read as
        /// name-to-value pairs, taken directly from a Dictionary&lt;string,string&gt; or built by
        /// TypesHelper.ObjectToDictionary. For example, "%count% of %max%" with 5 gives "5 of 5",
        /// and with {count:1, max:3} gives "1 of 3".
        /// </summary>
        public static string Substitute(
            string format,
            object substitutionObject,
            Func<string, string> localizationFunc = null)
        {
            Dictionary<string, string> dictionary;

            var substitutionString = substitutionObject == null
                                         ? Unlocalized
                                         : substitutionObject as string;

            // substitutionObject is never null here when substitutionString is null, because null
            // was already mapped to Unlocalized. Types that are not primitive, such as decimal, go
            // on to the dictionary path.
            if (substitutionString == null
                && substitutionObject.GetType().IsPrimitive)
            {
                substitutionString = Convert.ToString(
                    substitutionObject,
                    CultureInfo.InvariantCulture);
            }

            if (substitutionString == null)
            {
                dictionary = substitutionObject as Dictionary<string, string>
                             ?? TypesHelper.ObjectToDictionary(substitutionObject);
            }
            else
            {
                dictionary = null;
            }

            // A format with no placeholder is returned unchanged.
            var matches = LocalizationRegexExpression.Matches(format);
            if (matches.Count == 0)
            {
                return format;
            }

            var matchesArray = new Match[matches.Count];
            matches.CopyTo(matchesArray, 0);

            // Matches come in ascending Index order. Replacing from the last match backward keeps
            // the stored indices of earlier matches valid even when a replacement changes the
            // length, for example replacing %b% at 8 before %a% at 2.
            if (matchesArray.Length > 1)
            {
                // sort matches by index reversed
                Array.Reverse(matchesArray);
            }

            var sb = new StringBuilder(format);
            foreach (var match in matchesArray)
            {
                // Trim strips every surrounding '%', which leaves text such as 'player.name' or
                // 'ui.Get(x)'.
                var expression = match.Value.Trim('%');
                // Function placeholders are handled first, whatever the substitution object is.
                // The whole expression, arguments included, is passed to localizationFunc and its
                // return value is inserted.
                if (expression.Contains("("))
                {
                    string result;
                    if (localizationFunc == null)
                    {
                        Global.Logger.Write(
                            string.Format(
                                "Unable to process \"{0}\" func {1} - function method is not provided",
                                format,
                                match.Value),
                            LogSeverity.Error);
                        // Without a callback the placeholder is replaced by 'UNLOCALIZED__' plus
                        // the expression, so the missing text stays visible.
                        result = "UNLOCALIZED__" + expression;
                    }
                    else
                    {
                        result = localizationFunc(expression);
                    }

                    sb.Remove(match.Index, match.Length);
                    sb.Insert(match.Index, result);
                    continue;
                }

                if (dictionary != null)
                {
                    // parse expression by object properties
                    string propertyValue;
                    if (dictionary.TryGetValue(expression, out propertyValue))
                    {
                        sb.Remove(match.Index, match.Length);
                        sb.Insert(match.Index, propertyValue);
                        continue;
                    }

                    // A key that is not in the dictionary leaves the %...% text in the result and
                    // is only logged.
                    Global.Logger.Write(
                        string.Format(
                            "Unable to substitute in \"{0}\" key {1}",
                            format,
                            match.Value),
                        LogSeverity.Error);
                }
                else
                {
                    // A plain placeholder with a scalar value: every such placeholder receives the
                    // same string.
                    sb.Remove(match.Index, match.Length);
                    sb.Insert(match.Index, substitutionString);
                }
            }

            return sb.ToString();
        }

        public string Format(string key, object substitutionObject, Func<string, string> localizationFunc = null)
        {
            // Reads the cached dictionary of the current language; a missing key yields
            // 'UNLOCALIZED__<key>', which then goes through Substitute like any other text.
            var textToFormat = this.Get(this.loadedLanguagesDictionaries[this.currentLanguage], key);
            return Substitute(textToFormat, substitutionObject, localizationFunc);
        }

        public string Format(string language, string key, object substitutionObject)
        {
            // Reads currentLanguageDictionary and passes no callback, so any %func(...)%
            // placeholder becomes 'UNLOCALIZED__' text.
            var textToFormat = this.Get(this.currentLanguageDictionary, key);
            return Substitute(textToFormat, substitutionObject, null);
        }

        public string Get(string key)
        {
            return this.Get(this.loadedLanguagesDictionaries[this.currentLanguage], key);
        }

        public string Get(string language, string key)
        {
            return this.Get(this.currentLanguageDictionary, key);
        }

        public void ValidateKeysPresent(string[] keys)
        {
            // The prefix is the first key up to and including its first dot, so 'ui.menu.start'
            // gives 'ui.'. An empty list uses 'ui.', and a first key with no dot gives an empty
            // prefix, so every loaded key is compared.
            var globalKey = keys.Length > 0 ? keys[0].Substring(0, keys[0].IndexOf('.') + 1) : "ui.";

            var presentKeys = this.loadedLanguagesDictionaries[this.currentLanguage]
                                  .Keys
                                  .Where(k => k.StartsWith(globalKey))
                                  .ToList();

            // Except compares case-sensitively, unlike the dictionary itself, so a listed key that
            // differs from a stored key only in case shows up in both lists.
            var notFoundKeys = keys.Except(presentKeys).ToList();
            var extraKeys = presentKeys.Except(keys).ToList();

            if (notFoundKeys.Count > 0)
            {
                Global.Logger.Write(
                    string.Format(
                        "Not found localization keys:{0}{1}",
                        Environment.NewLine,
                        notFoundKeys.GetJoinedString(Environment.NewLine)),
                    LogSeverity.Warning);
            }

            if (extraKeys.Count > 0)
            {
                Global.Logger.Write(
                    string.Format(
                        "Found extra localization keys:{0}{1}",
                        Environment.NewLine,
                        extraKeys.GetJoinedString(Environment.NewLine)),
                    LogSeverity.Warning);
            }
        }

        /// <summary>
        /// Returns all files from localization folder matching current language.
        /// </summary>
        private static VirtualFile[] GetLocalizationFiles(
            string currentLanguage,
            ICollection<VirtualFile> filesInLocalizationFolder)
        {
            // Suffix match that ignores case; language 'en' accepts both 'ui.en.txt' and
            // 'Items.EN.TXT'.
            var fileEnding = string.Format(".{0}.txt", currentLanguage);
            return filesInLocalizationFolder
                   .Where(f => f.Name.EndsWith(fileEnding, StringComparison.InvariantCultureIgnoreCase))
                   .ToArray();
        }

        /// <summary>
        /// Adds all file entries to the specified dictionary.
        /// </summary>
        private static void PopulateDictionary(
            XmlLanguageDefinition language,
            Dictionary<string, BaseLocalizationEntry> dictionary,
            IFileSystemProvider fileSystemProvider,
            ICollection<VirtualFile> txtFiles)
        {
            foreach (var file in GetLocalizationFiles(language.LanguageID, txtFiles))
            {
                // The key prefix is the file name up to its first dot, so 'ui.en' gives 'ui.'. A
                // name with no dot, or one that starts with a dot, uses the whole name plus '.'.
                var localePrefix = (file.NameWithoutExtension.IndexOf(".") > 0
                                        ? file.NameWithoutExtension.Substring(0, file.NameWithoutExtension.IndexOf("."))
                                        : file.NameWithoutExtension)
                                   + ".";

                var parsedFile = LocalizationFileParser.Parse(fileSystemProvider.LoadFileContent(file));

                foreach (var pair in parsedFile)
                {
                    // Assigning through the indexer lets later files and later languages overwrite
                    // earlier entries with the same prefixed key instead of throwing on
                    // duplicates.
                    dictionary[localePrefix + pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Builds localization dictionary according to the specified language definition.
        /// </summary>
        private Dictionary<string, BaseLocalizationEntry> BuildDictionaryForLanguage(
            XmlLanguageDefinition currentLanguageDefinition,
            IFileSystemProvider fileSystemProvider,
            ICollection<VirtualFile> txtFiles)
        {
            // Keys ignore case, so Get("UI.Title") finds 'ui.title'.
            var dictionary =
                new Dictionary<string, BaseLocalizationEntry>(StringComparer.InvariantCultureIgnoreCase);

            if (currentLanguageDefinition.BaseLanguages != null)
            {
                // fill dictionary with base language keys & values first
                foreach (var baseLanguageName in currentLanguageDefinition.BaseLanguages)
                {
                    // Throws if a listed base language has no definition. Only that base
                    // language's own files are read; its own BaseLanguages are not followed.
                    var baseLanguageDefinition = this.GetLanguageDefinition(baseLanguageName);
                    PopulateDictionary(baseLanguageDefinition, dictionary, fileSystemProvider, txtFiles);
                }
            }

            // The current language is read last, so its entries override base ones; if base 'en'
            // and current 'en-GB' both define 'ui.color', the en-GB text is kept.
            PopulateDictionary(currentLanguageDefinition, dictionary, fileSystemProvider, txtFiles);

            return dictionary;
        }

        /// <summary>
        /// Returns given language definition. If not found - tries to fall back to system language definition,
        /// otherwise returns default system language definition.
        /// </summary>
        private XmlLanguageDefinition FindLanguageDefinitionFile(string lang)
        {
            // Tries the requested code, then Global.SystemLanguage, then
            // Constants.DefaultLanguage, and throws only if even the default has no definition. A
            // null or empty code goes straight to the system language.
            if (!string.IsNullOrEmpty(lang))
            {
                var languageDefinition = this.FindLanguageDefinitionFileInternal(lang);
                if (languageDefinition != null)
                {
                    return languageDefinition;
                }
            }

            Global.Logger.Write(
                string.Format(
                    "Unknown language: {0} - language definition not found. Switching to system language",
                    lang),
                LogSeverity.Warning);

            lang = Global.SystemLanguage;
            {
                var languageDefinition = this.FindLanguageDefinitionFileInternal(lang);
                if (languageDefinition != null)
                {
                    return languageDefinition;
                }
            }

            Global.Logger.Write(
                string.Format(
                    "Unknown language: {0}. Switching to default language {1}",
                    lang,
                    Constants.DefaultLanguage),
                LogSeverity.Warning);

            lang = Constants.DefaultLanguage;

            {
                var languageDefinition = this.FindLanguageDefinitionFileInternal(lang);
                if (languageDefinition != null)
                {
                    return languageDefinition;
                }
            }

            throw new Exception("Unknown language: " + lang);
        }

        /// <summary>
        /// Returns a language definition for the specified languageCode if it exists,
        /// null otherwise
        /// </summary>
        private XmlLanguageDefinition FindLanguageDefinitionFileInternal(string currentLanguage)
        {
            // Definitions are identified by the ID 'language.<code>', compared ignoring case; the
            // first match is returned.
            var fileId = "language." + currentLanguage;
            return this.languageDefinitions
                       .FirstOrDefault(f => f.ID.Equals(fileId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns the localized text for a given key
        /// </summary>
        private string Get(Dictionary<string, BaseLocalizationEntry> dictionary, string key)
        {
            // A missing key is logged and returned as 'UNLOCALIZED__<key>', so callers never
            // receive null.
            if (dictionary.TryGetValue(key, out var value))
            {
                return value.Text;
            }

            Global.Logger.Write(
                string.Format("No localization text for \"{0}\" available", key),
                LogSeverity.Error);
            return "UNLOCALIZED__" + key;
        }

        private XmlLanguageDefinition GetLanguageDefinition(string language)
        {
            // Unlike FindLanguageDefinitionFile there is no fallback: it is used for base
            // languages, where a missing definition throws.
            var definition = this.FindLanguageDefinitionFileInternal(language);
            if (definition != null)
            {
                return definition;
            }

            throw new Exception("No language definition file for language: " + language);
        }

        /// <summary>
        /// Loads all the language data into memory
        /// </summary>
        private Dictionary<string, BaseLocalizationEntry> LoadLanguageDictionary(
            ref string language,
            IFileSystemProvider fileSystemProvider,
            ICollection<VirtualFile> txtFiles,
            out XmlLanguageDefinition xmlLanguageDefinition)
        {
            // The fallback chain runs first, so the cache is keyed by the ID that was actually
            // found.
            xmlLanguageDefinition = this.FindLanguageDefinitionFile(language);
            language = xmlLanguageDefinition.LanguageID;

            // A cached dictionary is returned without changing currentLanguage.
            if (this.loadedLanguagesDictionaries.TryGetValue(language, out var result))
            {
                return result;
            }

            this.currentLanguage = language;

            var dictionary =
                this.BuildDictionaryForLanguage(xmlLanguageDefinition, fileSystemProvider, txtFiles);

            // Stored under the resolved ID, which is the key that Get(key) and Format(key, ...)
            // read.
            this.loadedLanguagesDictionaries[language] = dictionary;

            return dictionary;
        }
    }
}
