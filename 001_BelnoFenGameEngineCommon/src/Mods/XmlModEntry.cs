/*
 * Represents one entry of the saved mods config and converts it to and from XML. The element name
 * picks the kind: steam_mod and unpacked_mod carry a path, while any other element holds just the
 * id-with-version as its text. ToXml writes the same shapes back, so reading and saving keep
 * entries intact.
 */
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Xml;

namespace BelnoFen.GameEngine.Common.Mods
{
    public struct XmlModEntry
    {
        private bool isCoreMod;

        /// <summary>
        /// A non-numeric steam_id or a missing child element throws here, which makes
        /// ReadModsConfig drop the whole config.
        /// </summary>
        public XmlModEntry(XElement xEl)
            : this()
        {
            if (xEl.Name == "steam_mod")
            {
                this.SteamModId = ulong.Parse(xEl.Element("steam_id").Value);
                this.ModId = xEl.Element("mod_id").Value;
                this.FullPath = xEl.Element("path").Value;
                return;
            }

            if (xEl.Name == "unpacked_mod")
            {
                this.ModId = xEl.Element("mod_id").Value;
                // ToByteWithDefault is given 0 as the fallback for is_core_mod.
                this.isCoreMod = new XElementWrapper(xEl).Element("is_core_mod").ToByteWithDefault(0) == 1;
                this.FullPath = xEl.Element("path").Value;
                return;
            }

            // default mod with no internal files
            this.ModId = xEl.Value;
        }

        public string FullPath { get; set; }

        public bool IsCoreMod { get => this.isCoreMod; set => this.isCoreMod = value; }

        /// <summary>
        /// The kind is derived, not stored: a nonzero Steam id wins over a path, and a path alone
        /// means unpacked.
        /// </summary>
        public bool IsSteamMod => this.SteamModId != 0uL;

        public bool IsUnpackedCoreMode => this.IsUnpackedMod && this.isCoreMod;

        public bool IsUnpackedMod => !this.IsSteamMod && !string.IsNullOrEmpty(this.FullPath);

        public string ModId { get; set; }

        public ulong SteamModId { get; set; }

        public XElement ToXml()
        {
            XElement result;
            if (this.IsSteamMod)
            {
                result = new XElement("steam_mod");
                result.Add(new XElement("steam_id", this.SteamModId));
                result.Add(new XElement("mod_id", this.ModId));
                result.Add(new XElement("path", this.FullPath));
            }
            else if (this.IsUnpackedMod)
            {
                result = new XElement("unpacked_mod");
                result.Add(new XElement("mod_id", this.ModId));
                // The core flag is written only for unpacked entries; plain entries get theirs
                // from the catalog.
                result.Add(new XElement("is_core_mod", this.isCoreMod ? 1 : 0));
                result.Add(new XElement("path", this.FullPath));
            }
            else
            {
                result = new XElement("mod");
                result.Add(this.ModId);
            }

            return result;
        }
    }
}
