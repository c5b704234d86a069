/*
 * Signals MasterReady with no payload. Serialize writes nothing and the reader constructor reads
 * nothing beyond what BaseCommand handles, so the command name alone carries the meaning.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterReady : BaseCommand<CommandNameMaster>
    {
        public CommandMasterReady()
            : base(CommandNameMaster.Ready)
        {
        }

        public CommandMasterReady(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
        }

        protected override void Serialize(BytesList data)
        {
        }
    }
}
