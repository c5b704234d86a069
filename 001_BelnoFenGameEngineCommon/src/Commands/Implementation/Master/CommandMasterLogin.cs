/*
 * Wraps an opaque block of login request bytes sent as MasterLogin. The bytes are prefixed with
 * their length through AddInt29. The reader constructor reads that length with ReadInt29 before
 * taking exactly that many bytes, so the two prefix methods must stay paired.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterLogin : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly byte[] MasterLoginRequestData;

        public CommandMasterLogin([NotNull] byte[] masterLoginRequestData)
            : base(CommandNameMaster.Login)
        {
            this.MasterLoginRequestData = masterLoginRequestData;
        }

        public CommandMasterLogin(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // ReadInt29 runs first as the argument to ReadBytes and supplies the byte count.
            this.MasterLoginRequestData = reader.ReadBytes(reader.ReadInt29());
        }

        protected override void Serialize(BytesList data)
        {
            data.AddInt29(this.MasterLoginRequestData.Length);
            data.Add(this.MasterLoginRequestData);
        }
    }
}
