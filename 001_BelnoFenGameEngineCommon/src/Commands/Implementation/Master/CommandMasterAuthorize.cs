/*
 * Carries a master token string. The outgoing constructor sets it, and the incoming one reads one
 * string after the base has taken the header, so the body is just the token.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterAuthorize : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterAuthorize"/> class.
        /// </summary>
        public CommandMasterAuthorize(string masterToken)
            : base(CommandNameMaster.Authorize)
        {
            this.MasterToken = masterToken;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterAuthorize"/> class.
        /// </summary>
        public CommandMasterAuthorize(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // Must match Serialize: one string and nothing else.
            this.MasterToken = reader.ReadString();
        }

        public readonly string MasterToken;

        protected override void Serialize(BytesList data)
        {
            data.Add(this.MasterToken);
        }
    }
}
