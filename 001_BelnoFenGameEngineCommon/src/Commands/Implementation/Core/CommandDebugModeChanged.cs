/*
 * Announces whether debug mode is now on, with one boolean as the whole payload under
 * DebugModeChanged. Serialize writes IsDebugModeOn and the reader constructor reads it back.
 * Nothing else travels with it, so the receiver learns only the new state.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandDebugModeChanged : BaseCommand<CommandNameCore>
    {
        public readonly bool IsDebugModeOn;

        public CommandDebugModeChanged(bool isDebugModeOn)
            : base(CommandNameCore.DebugModeChanged)
        {
            this.IsDebugModeOn = isDebugModeOn;
        }

        public CommandDebugModeChanged(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.IsDebugModeOn = reader.ReadBoolean();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.IsDebugModeOn);
        }
    }
}
