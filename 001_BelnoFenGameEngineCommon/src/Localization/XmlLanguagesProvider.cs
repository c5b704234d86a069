/*
 * Loads language definitions from the XML data under a given localization folder and exposes them
 * as Languages, keyed as XmlLanguagesDefinitionsParser returns them.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System.Collections.Generic;
    using System.Linq;
    using BelnoFen.GameEngine.Common.Xml;
    using BelnoFen.GameEngine.Common.Xml.Parsing;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Localization;

    public class XmlLanguagesProvider : BaseXmlDataProvider
    {
        private readonly string localizationDataFolderPath;

        public XmlLanguagesProvider(string localizationDataFolderPath, XmlFilesProvider xmlFilesProvider)
            : base(xmlFilesProvider)
        {
            // Stored before Reload is called, because ReloadData reads it.
            this.localizationDataFolderPath = localizationDataFolderPath;
            this.Reload();
        }

        public IDictionary<string, XmlLanguageDefinition> Languages { get; private set; }

        protected override List<BaseXmlObject> ReloadData(
            out IList<string> err,
            out IList<string> warns)
        {
            err = new List<string>();
            warns = new List<string>();

            // Languages is replaced as a whole on each reload. Parse errors and warnings go into
            // the fresh err and warns lists, and the definitions are returned as this provider's
            // list of objects.
            this.Languages = new XmlLanguagesDefinitionsParser(this, this.localizationDataFolderPath)
                .Parse(this.xmlFilesProvider, err, warns);

            return this.Languages.Values.Cast<BaseXmlObject>().ToList();
        }
    }
}
