/*
 * Resolves model file references under content/models/, with given paths relative to it.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    public class XmlModelResource : BaseXmlFileResource
    {
        public XmlModelResource(string localPath)
            : base(localPath)
        {
        }

        protected override string BasePath => "content/models/";
    }
}
