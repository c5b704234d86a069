/*
 * Sends a ping carrying a frame number and a one-byte request id under PingRequest, and marks it
 * high priority. Serialize writes the uint frame number before the id, which is the reverse of the
 * constructor's parameter order. The reader constructor follows the wire order, so the two Add
 * calls and the two reads must stay aligned.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandPingRequest : BaseCommand<CommandNameCore>
    {
        public readonly uint FrameNumber;

        public readonly byte PingRequestId;

        public CommandPingRequest(uint frameNumber, byte pingRequestId)
            : base(CommandNameCore.PingRequest)
        {
            this.PingRequestId = pingRequestId;
            this.FrameNumber = frameNumber;
        }

        public CommandPingRequest(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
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
