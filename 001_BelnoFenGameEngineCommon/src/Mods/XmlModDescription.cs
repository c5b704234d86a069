/*
 * Holds one mod's header data, built either from header.xml by ModsCatalog or directly from
 * values. ModEntry turns it back into a config entry. ModIdWithVersion is the key used throughout
 * the catalog, and setting a nonzero SteamModId is what marks the description as a Steam mod.
 */
using System;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Primitives;

namespace BelnoFen.GameEngine.Common.Mods
{
    public class XmlModDescription
    {
        public readonly bool IsUnpackedMod;

        public string Author;

        public string DateUpdated;

        public string Description;

        public string Id;

        public bool IsCoremod;

        public bool IsRequiredForSavegameLoading;

        public AppVersion MinGameVersion;

        public GameModType ModType;

        public string Path;

        public string Title;

        public AppVersion Version;

        private ulong steamModId;

        /// <summary>
        /// Requires id, title, author, description, version, updated and modtype elements; a
        /// missing one throws on .Value. min_game_version defaults to zero, and
        /// required_for_loading_savegame counts only when it is 1. Tags are split on commas with
        /// empty parts dropped, e.g. "pvp,,coop" gives two tags.
        /// </summary>
        public XmlModDescription(
            string path,
            XElement el,
            bool isCoremod,
            bool isUnpackedMod)
        {
            this.Id = el.Element("id").Value;
            this.Title = el.Element("title").Value;
            this.Author = el.Element("author").Value;
            this.Description = el.Element("description").Value;

            this.Version = AppVersion.TryParse(el.Element("version").Value);
            this.DateUpdated = el.Element("updated").Value;
            this.ModType = (GameModType)byte.Parse(el.Element("modtype").Value);
            this.MinGameVersion = el.Element("min_game_version") != null
                                      ? AppVersion.TryParse(el.Element("min_game_version").Value)
                                      : AppVersion.Zero;

            this.IsRequiredForSavegameLoading = el.Element("required_for_loading_savegame") != null
                                                && byte.Parse(el.Element("required_for_loading_savegame").Value)
                                                == 1;

            this.Tags = el.Element("tags") != null
                            ? el.Element("tags")
                                .Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            : new string[0];

            this.Path = path;
            this.IsCoremod = isCoremod;
            this.IsUnpackedMod = isUnpackedMod;
            // Expansions are non-core packages stored under the core folder, with the path prefix
            // compared case-insensitively.
            this.IsExpansion = !isCoremod
                               && path.StartsWith(PathHelper.CoreFolderPath, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Leaves Path null and all flags false, so ModEntry built from this object writes a plain
        /// mod element.
        /// </summary>
        public XmlModDescription(
            string id,
            string title,
            string description,
            string author,
            XmlModDescription.GameModType modType,
            AppVersion version,
            AppVersion minGameVersion,
            bool isRequiredForSavegameLoading,
            string[] tags)
        {
            this.Tags = tags;
            this.Id = id;
            this.Title = title;
            this.Description = description;
            this.Author = author;
            this.ModType = modType;
            this.Version = version;
            this.MinGameVersion = minGameVersion;
            this.IsRequiredForSavegameLoading = isRequiredForSavegameLoading;
        }

        /// <summary>
        /// Version is left at its default, and Tags is set so it is never null.
        /// </summary>
        public XmlModDescription(string id, bool isCoremod, string path)
        {
            this.Id = id;
            this.IsCoremod = isCoremod;
            this.Path = path;
            this.Tags = new string[0];
        }

        public enum GameModType : byte
        {
            Server = 1,
            ClientServer = 2,
            Client = 3,
            Localization = 4
        }

        public bool IsExpansion { get; }

        public bool IsSteamMod { get; private set; }

        /// <summary>
        /// Builds a fresh entry on each call. FullPath is set only for Steam or unpacked mods, so
        /// packed mods serialize as a plain element holding just the id.
        /// </summary>
        public XmlModEntry ModEntry
        {
            get
            {
                var result = new XmlModEntry();
                result.ModId = this.Id + "_" + this.Version;
                if (this.IsSteamMod
                    || this.IsUnpackedMod)
                {
                    result.FullPath = this.Path;
                }

                result.SteamModId = this.steamModId;
                result.IsCoreMod = this.IsCoremod;
                return result;
            }
        }

        public string ModIdWithVersion => this.Id + "_" + this.Version;

        public ulong SteamModId
        {
            get => this.steamModId;
            set
            {
                // IsSteamMod tracks the id: any nonzero value sets it, and zero clears it.
                if (this.steamModId == value)
                {
                    return;
                }

                this.steamModId = value;
                this.IsSteamMod = this.steamModId != 0uL;
            }
        }

        public string[] Tags { get; set; }

        public override string ToString()
        {
            return $"{nameof(this.Id)}: {this.Id}, {nameof(this.ModType)}: {this.ModType}, {nameof(this.Path)}: {this.Path}, {nameof(this.Version)}: {this.Version}";
        }
    }
}
