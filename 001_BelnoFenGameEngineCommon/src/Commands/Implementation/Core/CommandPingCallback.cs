/*
 * Carries a ping reply that is sent ahead of ordinary traffic; one constructor builds it for
 * sending, and the other rebuilds it from a received packet after the base constructor has
 * consumed its own part.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    using System.Reflection;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandPingCallback : BaseCommand<CommandNameCore>
    {
        public readonly uint FrameNumber;

        public readonly byte PingRequestId;

        public CommandPingCallback(uint frameNumber, byte pingRequestId)
            : base(CommandNameCore.PingCallback)
        {
            this.PingRequestId = pingRequestId;
            this.FrameNumber = frameNumber;
        }

        public CommandPingCallback(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // Must read in the same order Serialize writes, frame number then request id, or both
            // fields are misread.
            this.FrameNumber = reader.ReadUInt32();
            this.PingRequestId = reader.ReadByte();
        }

        public override bool IsHighPriority => true;

        protected override void Serialize(BytesList data)
        {
            data.Add(this.FrameNumber);
            data.Add(this.PingRequestId);
        }
    }
}
