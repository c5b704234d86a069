/*
 * Refers to the XML data file named by id plus ".xml" under a folder the caller supplies. Its
 * existence checks always go through IsFileExistsRegex with that folder and that file name.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects
{
    public class XmlDataResource : BaseXmlFileResource
    {
        private readonly string virtualDataPath;

        public XmlDataResource(string virtualDataPath, string id)
            : base(id + ".xml")
        {
            this.Id = id;
            this.virtualDataPath = virtualDataPath;
            this.isAllowRegexFileSearch = true;
        }

        public string Id { get; set; }

        protected override string BasePath => this.virtualDataPath;
    }
}
