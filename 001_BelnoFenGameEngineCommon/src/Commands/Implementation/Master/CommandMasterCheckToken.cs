/*
 * Carries a connection token string. The outgoing constructor sets it, and the incoming one reads
 * one string after the base has taken the header; Serialize writes the same single string.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterCheckToken : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterCheckToken"/> class.
        /// </summary>
        public CommandMasterCheckToken(string connectionToken)
            : base(CommandNameMaster.CheckToken)
        {
            this.ConnectionToken = connectionToken;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterCheckToken"/> class.
        /// </summary>
        public CommandMasterCheckToken(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.ConnectionToken = reader.ReadString();
        }

        /// <summary>
        /// The private setter means only the constructors assign it.
        /// </summary>
        public string ConnectionToken { get; private set; }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.ConnectionToken);
        }
    }
}
