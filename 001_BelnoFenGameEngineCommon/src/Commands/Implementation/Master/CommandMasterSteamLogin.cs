/*
 * Asks to log in with a game key and an encrypted ticket under MasterSteamLogin. The wire layout
 * is the game key string, then a ushort ticket length, then the ticket bytes.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSteamLogin : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string GameKey;

        [NotNull]
        public readonly byte[] SteamEncryptedTicket;

        public CommandMasterSteamLogin([NotNull] string gameKey, byte[] steamEncryptedTicket)
            : base(CommandNameMaster.SteamLogin)
        {
            this.GameKey = gameKey;
            this.SteamEncryptedTicket = steamEncryptedTicket;
        }

        public CommandMasterSteamLogin(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.GameKey = reader.ReadString();
            // The length is read first, as the argument to ReadBytes. A ticket must therefore fit
            // in 65535 bytes to be described by its ushort prefix.
            this.SteamEncryptedTicket = reader.ReadBytes(reader.ReadUInt16());
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.GameKey);
            data.Add((ushort)this.SteamEncryptedTicket.Length);
            data.Add(this.SteamEncryptedTicket);
        }
    }
}
