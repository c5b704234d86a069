/*
 * Carries one error code, sent as a single byte. The parameterless constructor reports None.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterAuthorizeResult : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterAuthorizeResult"/> class.
        /// </summary>
        public CommandMasterAuthorizeResult()
            : base(CommandNameMaster.AuthorizeResult)
        {
            this.ErrorCode = MasterLoginErrorCode.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterAuthorizeResult"/> class.
        /// </summary>
        public CommandMasterAuthorizeResult(MasterLoginErrorCode errorCode)
            : base(CommandNameMaster.AuthorizeResult)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterAuthorizeResult"/> class.
        /// </summary>
        public CommandMasterAuthorizeResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // Read as a byte and converted to the enum, the reverse of the byte cast in Serialize.
            this.ErrorCode = reader.ReadByteEnum<MasterLoginErrorCode>();
        }
        
        public readonly MasterLoginErrorCode ErrorCode;

        protected override void Serialize(BytesList data)
        {
            // The byte cast means every error code must fit in 0 to 255 to survive the round trip.
            data.Add((byte)this.ErrorCode);
        }
    }
}
