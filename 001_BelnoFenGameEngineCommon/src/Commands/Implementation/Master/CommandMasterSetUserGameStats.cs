/*
 * Carries a batch of changes to one user's achievements and stats under the MasterSetUserGameStats
 * command name. Each GameAchievementDelta pairs an achievement id with its IsAdd flag, and each
 * GameStatDelta pairs a stat id with an int value. The command holds one array of each kind.
 * Serialize and the reader constructor mirror each other: first a ushort count followed by the
 * achievement entries, then a ushort count followed by the stat entries. Both ends must keep this
 * order.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    public struct GameAchievementDelta
    {
        [NotNull]
        public readonly string Id;

        public readonly bool IsAdd;

        public GameAchievementDelta([NotNull] string id, bool isAdd)
        {
            this.Id = id;
            this.IsAdd = isAdd;
        }
    }

    public struct GameStatDelta
    {
        [NotNull]
        public readonly string Id;

        public readonly int Value;

        public GameStatDelta([NotNull] string id, int value)
        {
            this.Id = id;
            this.Value = value;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSetUserGameStats : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly GameAchievementDelta[] AchievementsDelta;

        [NotNull]
        public readonly GameStatDelta[] StatsDelta;

        public CommandMasterSetUserGameStats(
            [NotNull] GameAchievementDelta[] achievementsDelta,
            [NotNull] GameStatDelta[] statsDelta)
            : base(CommandNameMaster.SetUserGameStats)
        {
            this.AchievementsDelta = achievementsDelta;
            this.StatsDelta = statsDelta;
        }

        public CommandMasterSetUserGameStats(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            var achievementsIdsCount = reader.ReadUInt16();
            var achievementsDelta = new GameAchievementDelta[achievementsIdsCount];
            for (var i = 0; i < achievementsIdsCount; i++)
            {
                // C# evaluates arguments left to right, so the id string is read before its flag,
                // which matches the order Serialize writes them.
                achievementsDelta[i] = new GameAchievementDelta(reader.ReadString(), reader.ReadBoolean());
            }

            this.AchievementsDelta = achievementsDelta;

            var statsCount = reader.ReadUInt16();
            var statsDelta = new GameStatDelta[statsCount];
            for (var i = 0; i < statsCount; i++)
            {
                // The stat id is read before its Int32 value for the same reason. This must match
                // the order of the two Add calls in Serialize.
                statsDelta[i] = new GameStatDelta(reader.ReadString(), reader.ReadInt32());
            }

            this.StatsDelta = statsDelta;
        }

        protected override void Serialize(BytesList data)
        {
            // Each array may hold at most 65535 entries, because its count travels as a ushort. An
            // empty array still writes a zero count, and the reader then builds an empty array.
            data.Add((ushort)this.AchievementsDelta.Length);
            foreach (var item in this.AchievementsDelta)
            {
                data.Add(item.Id);
                data.Add(item.IsAdd);
            }

            data.Add((ushort)this.StatsDelta.Length);
            foreach (var item in this.StatsDelta)
            {
                data.Add(item.Id);
                data.Add(item.Value);
            }
        }
    }
}
