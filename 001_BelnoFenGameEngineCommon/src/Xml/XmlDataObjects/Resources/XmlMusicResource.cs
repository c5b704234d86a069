/*
 * Resolves music file references under content/music/, with given paths relative to it.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    public class XmlMusicResource : BaseXmlFileResource
    {
        public XmlMusicResource(string localPath)
            : base(localPath)
        {
        }

        protected override string BasePath => "content/music/";
    }
}
