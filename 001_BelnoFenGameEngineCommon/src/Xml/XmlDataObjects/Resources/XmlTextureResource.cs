/*
 * Resolves texture file references under content/textures/, with given paths relative to it.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    public class XmlTextureResource : BaseXmlFileResource
    {
        public XmlTextureResource(string localPath)
            : base(localPath)
        {
        }

        protected override string BasePath => "content/textures/";
    }
}
