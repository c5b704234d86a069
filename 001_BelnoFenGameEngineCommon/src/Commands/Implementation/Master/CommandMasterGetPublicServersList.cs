/*
 * Asks for the public server list of one game under MasterGetPublicServersList. The only payload
 * is the game key string, which the reader constructor reads back exactly as Serialize wrote it.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetPublicServersList : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string GameKey;

        public CommandMasterGetPublicServersList([NotNull] string gameKey)
            : base(CommandNameMaster.GetPublicServersList)
        {
            this.GameKey = gameKey;
        }

        public CommandMasterGetPublicServersList(
            DataPacket dataPacket,
            BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.GameKey = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.GameKey);
        }
    }
}
