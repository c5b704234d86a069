/*
 * Builds a language definition from an XML element. The language code comes from the element ID
 * and is lowercased. Every language other than en_us gets an ordered list of base languages read
 * from data/base_language. That list always ends with en_us and is then reversed, so en_us is
 * applied first and each listed language overrides those before it.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BelnoFen.GameEngine.Common.Xml.Validation;

    public class XmlLanguageDefinition : BaseXmlObject
    {
        private const string EnglishLanguageCode = "en_us";

        [XmlAllowNullValue]
        public readonly string[] BaseLanguages;

        public readonly string LanguageID;

        public XmlLanguageDefinition(XElementWrapper xEl) : base(xEl)
        {
            // Drops as many leading characters as "language." has, so an ID of "language.DE_DE"
            // yields "de_de".
            this.LanguageID = this.ID.Remove(0, "language.".Length).ToLowerInvariant();

            if (this.LanguageID == EnglishLanguageCode)
            {
                // en_us keeps BaseLanguages null, which the XmlAllowNullValue mark on that field
                // permits.
                return;
            }

            var xeBaseLanguage = xEl.Element("data").Element("base_language");
            // Entries are split on ';' or ',' and lowercased but not trimmed, so "de_de;fr_fr"
            // gives ["de_de","fr_fr"], while "de_de, fr_fr" keeps a leading space on the second
            // code.
            if (xeBaseLanguage != null
                && xeBaseLanguage.Value.Length > 0)
            {
                // at first we read explicitly all base languages as defined in the xml file
                this.BaseLanguages = xeBaseLanguage.Value.Split(
                                                        new[] { ";", "," },
                                                        StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(l => l.ToLowerInvariant())
                                                    .ToArray();
            }

            if (this.BaseLanguages == null || this.BaseLanguages.Length == 0)
            {
                // otherwise all languages are based on en_us language
                this.BaseLanguages = new[] { EnglishLanguageCode };
            }
            else
            {
                // Trace: ["de_de","fr_fr"] becomes ["de_de","fr_fr","en_us"] and then
                // ["en_us","fr_fr","de_de"]. An en_us entry anywhere but last does not stop
                // another from being appended.
                if (this.BaseLanguages[this.BaseLanguages.Length - 1] != EnglishLanguageCode)
                {
                    // automatically add english language as the last base language
                    var list = new List<string>(this.BaseLanguages);
                    list.Add(EnglishLanguageCode);
                    this.BaseLanguages = list.ToArray();
                }

                // the following languages should override all previous ones
                Array.Reverse(this.BaseLanguages);
            }
        }
    }
}
