/*
 * Reports an error as an ErrorCode sent as a ushort. A message string follows only when the code
 * is Unknown, and Serialize and the reader constructor both apply that same condition.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Exceptions;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandError : BaseCommand<CommandNameCore>
    {
        public readonly ErrorCode ErrorCode;

        [CanBeNull]
        public readonly string ErrorMessage;

        public CommandError(ErrorCode errorCode) : base(CommandNameCore.Error)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// A message always goes with ErrorCode.Unknown, because that is the only code for which
        /// the message is written and read.
        /// </summary>
        public CommandError([NotNull] string errorMessage) : base(CommandNameCore.Error)
        {
            this.ErrorCode = ErrorCode.Unknown;
            this.ErrorMessage = errorMessage;
        }

        public CommandError(DataPacket dataPacket, BinaryReaderWrapper reader) : base(dataPacket, reader)
        {
            this.ErrorCode = (ErrorCode)reader.ReadUInt16();
            // For any other code, ErrorMessage stays null and the receiver has only the code.
            if (this.ErrorCode == ErrorCode.Unknown)
            {
                this.ErrorMessage = reader.ReadString();
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.Add((ushort)this.ErrorCode);
            if (this.ErrorCode == ErrorCode.Unknown)
            {
                data.Add(this.ErrorMessage);
            }
        }
    }
}
