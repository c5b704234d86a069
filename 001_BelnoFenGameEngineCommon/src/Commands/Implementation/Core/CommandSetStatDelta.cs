/*
 * Sends one stat id with an Int32 change under the SetStat command name. The id string is written
 * before the value, and the reader constructor reads them in that order. Delta is signed, so it
 * can carry a negative change as well as a positive one.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandSetStatDelta : BaseCommand<CommandNameCore>
    {
        public readonly int Delta;

        [NotNull]
        public readonly string StatId;

        public CommandSetStatDelta([NotNull] string statId, int delta)
            : base(CommandNameCore.SetStatDelta)
        {
            this.StatId = statId;
            this.Delta = delta;
        }

        public CommandSetStatDelta(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.StatId = reader.ReadString();
            this.Delta = reader.ReadInt32();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.StatId);
            data.Add(this.Delta);
        }
    }
}
