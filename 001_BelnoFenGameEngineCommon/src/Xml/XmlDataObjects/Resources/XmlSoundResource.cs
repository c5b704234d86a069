/*
 * Resolves sound file references under content/sounds/, with given paths relative to it.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    public class XmlSoundResource : BaseXmlFileResource
    {
        public XmlSoundResource(string localPath)
            : base(localPath)
        {
        }

        protected override string BasePath => "content/sounds/";
    }
}
