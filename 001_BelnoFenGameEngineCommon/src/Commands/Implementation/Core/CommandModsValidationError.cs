/*
 * Reports that mod validation failed, carrying a free-form error report as its only payload under
 * ModsValidationError. Serialize writes the one string and the reader constructor reads it back.
 * The text is not parsed here, so its content is up to the sender.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandModsValidationError : BaseCommand<CommandNameCore>
    {
        [NotNull]
        public readonly string ErrorReport;

        public CommandModsValidationError([NotNull] string errorReport)
            : base(CommandNameCore.ModsValidationError)
        {
            this.ErrorReport = errorReport;
        }

        public CommandModsValidationError(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.ErrorReport = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.ErrorReport);
        }
    }
}
