/*
 * Sends a language id string under SetLanguage. Serialize writes only LanguageId and the reader
 * constructor reads only it back. The id is not checked against any list here, so an unknown value
 * passes through unchanged.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandSetLanguage : BaseCommand<CommandNameCore>
    {
        [NotNull]
        public readonly string LanguageId;

        public CommandSetLanguage([NotNull] string languageId)
            : base(CommandNameCore.SetLanguage)
        {
            this.LanguageId = languageId;
        }

        public CommandSetLanguage(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.LanguageId = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.LanguageId);
        }
    }
}
