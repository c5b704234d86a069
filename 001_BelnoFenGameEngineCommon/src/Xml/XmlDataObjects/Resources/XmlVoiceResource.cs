/*
 * Sound reference whose files resolve under content/voice/ rather than the sounds folder.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    public class XmlVoiceResource : XmlSoundResource
    {
        public XmlVoiceResource(string localPath)
            : base(localPath)
        {
        }

        protected override string BasePath => "content/voice/";
    }
}
