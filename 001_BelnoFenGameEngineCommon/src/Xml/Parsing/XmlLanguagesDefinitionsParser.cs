/*
 * Parses language definition elements through the base parser, reading from the folder given at
 * construction and turning each element into an XmlLanguageDefinition.
 */
namespace BelnoFen.GameEngine.Common.Xml.Parsing
{
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization;

    public class XmlLanguagesDefinitionsParser : BaseXmlParser<XmlLanguageDefinition, BaseXmlDataProvider>
    {
        private readonly string dataFolder;

        public XmlLanguagesDefinitionsParser(BaseXmlDataProvider provider, string dataFolder)
            : base(provider)
        {
            this.dataFolder = dataFolder;
        }

        protected override string DataFolder
        {
            get { return this.dataFolder; }
        }

        protected override XmlLanguageDefinition ParseXml(XElementWrapper el)
        {
            return new XmlLanguageDefinition(el);
        }

        /// <summary>
        /// Returns null for every object, so language definitions give no verdict of their own
        /// here.
        /// </summary>
        protected override bool? SpecialFieldValidate(object obj)
        {
            return null;
        }
    }
}
