/*
 * Request for user game stats that carries no body, so the header's command name alone identifies
 * it. Neither constructor sets any field of its own, and Serialize writes nothing.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetUserGameStats : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetUserGameStats"/> class.
        /// </summary>
        public CommandMasterGetUserGameStats()
            : base(CommandNameMaster.GetUserGameStats)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetUserGameStats"/> class.
        /// </summary>
        public CommandMasterGetUserGameStats(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
        }

        /// <summary>
        /// Left empty on purpose: the incoming constructor reads nothing, so writing any bytes
        /// would leave data unread.
        /// </summary>
        protected override void Serialize(BytesList data)
        {
        }
    }
}
