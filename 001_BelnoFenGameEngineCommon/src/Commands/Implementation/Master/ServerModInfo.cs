/*
 * Describes one mod a server runs: its id, version, title, GameModType and an optional SteamModId.
 * WriteToList and the reader constructor share one layout: three strings, the type as a byte, a
 * flag, and the ulong id only when the flag is set.
 */
using BelnoFen.GameEngine.Common.DataStructures;
using static BelnoFen.GameEngine.Common.Mods.XmlModDescription;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    public class ServerModInfo
    {
        [NotNull]
        public readonly string Id;

        public readonly ulong SteamModId;

        [NotNull]
        public readonly string Title;

        public readonly GameModType Type;

        [NotNull]
        public readonly string Version;

        public ServerModInfo(
            [NotNull] string id,
            [NotNull] string version,
            [NotNull] string title,
            GameModType type,
            ulong steamModId)
        {
            this.Id = id;
            this.Version = version;
            this.Title = title;
            this.Type = type;
            this.SteamModId = steamModId;
        }

        public ServerModInfo([NotNull] BinaryReaderWrapper reader)
        {
            this.Id = reader.ReadString();
            this.Version = reader.ReadString();
            this.Title = reader.ReadString();
            this.Type = reader.ReadByteEnum<GameModType>();
            // A false flag returns early and leaves SteamModId at 0. WriteToList sends false
            // exactly when the id is 0, so 0 round-trips as "no id".
            var hasSteamID = reader.ReadBoolean();
            if (!hasSteamID)
            {
                return;
            }

            this.SteamModId = reader.ReadUInt64();
        }

        public override string ToString()
        {
            // For example, Title Maps, Version 1.2 and no id give Maps v1.2 (SteamID=0).
            return $"{this.Title} v{this.Version} (SteamID={this.SteamModId})";
        }

        public void WriteToList([NotNull] BytesList list)
        {
            list.Add(this.Id);
            list.Add(this.Version);
            list.Add(this.Title);
            list.Add((byte)this.Type);
            // Any nonzero id sets the flag. Zero is the only value treated as absent.
            if (this.SteamModId > 0)
            {
                list.Add(true);
                list.Add(this.SteamModId);
            }
            else
            {
                list.Add(false);
            }
        }
    }
}
