/*
 * Music playlist definition read from a data element. Its options give the play mode, the start
 * track and a continue delay in seconds, and each child of the playlist element becomes a music
 * file reference, in order. The base constructor reads the shared header first.
 */
using System.Linq;
using System.Reflection;

namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class XmlPlaylist : BaseXmlObject
    {
        public readonly PlayMode Mode;

        public readonly XmlMusicResource[] Playlist;

        public readonly ushort SecondsToContinue;

        public readonly PlaylistStartTrack StartTrack;

        public XmlPlaylist(XElementWrapper xEl)
            : base(xEl)
        {
            var data = xEl.Element("data");
            var options = data.Element("options");
            this.Mode = options.Element("mode").ToEnum<PlayMode>();
            this.StartTrack = options.Element("start").ToEnum<PlaylistStartTrack>();
            this.SecondsToContinue = options.Element("continue").ToUInt16();
            this.Playlist = data.Element("playlist")
                                .Elements()
                                .Select(el => new XmlMusicResource(el.Value))
                                .ToArray();

            // A single-track list is always forced to repeat that track, overriding the mode read
            // from the XML.
            if (this.Playlist.Length == 1)
            {
                this.Mode = PlayMode.RepeatOne;
            }
        }

        /// <summary>
        /// Zero seconds turns continue off; any positive value up to 65535 turns it on.
        /// </summary>
        public bool IsContinueEnabled => this.SecondsToContinue > 0;

        public override string ToString()
        {
            return this.ID;
        }

        public enum PlayMode : byte
        {
            Sequental = 0,
            Random = 1,
            RepeatOne = 2
        }

        public enum PlaylistStartTrack : byte
        {
            First = 0,
            Random = 1
        }
    }
}
