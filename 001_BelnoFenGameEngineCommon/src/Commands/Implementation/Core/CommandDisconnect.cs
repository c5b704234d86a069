/*
 * Tells the other end to disconnect, with an empty payload. Serialize writes nothing and the
 * reader constructor reads nothing beyond what BaseCommand handles.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    [UsedImplicitly]
    public class CommandDisconnect : BaseCommand<CommandNameCore>
    {
        public CommandDisconnect()
            : base(CommandNameCore.Disconnect)
        {
        }

        public CommandDisconnect(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
        }

        /// <summary>
        /// Overrides IsHighPriority to true, as CommandPingRequest also does.
        /// </summary>
        public override bool IsHighPriority => true;

        protected override void Serialize(BytesList data)
        {
        }
    }
}
