/*
 * Returns one user's achievement ids and stat values under MasterGetUserGameStatsResult. The wire
 * layout is a ushort count of achievement id strings, then a ushort count of GameStat entries.
 * Each GameStat entry is an id string followed by an Int32 value. The reader constructor consumes
 * exactly what Serialize writes, in that order.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    public struct GameStat
    {
        [NotNull]
        public readonly string Id;

        public readonly int Value;

        public GameStat([NotNull] string id, int value)
        {
            this.Id = id;
            this.Value = value;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetUserGameStatsResult : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string[] AchievementsIds;

        [NotNull]
        public readonly GameStat[] Stats;

        public CommandMasterGetUserGameStatsResult(
            [NotNull] string[] achievementsIds,
            [NotNull] GameStat[] stats)
            : base(CommandNameMaster.GetUserGameStatsResult)
        {
            this.AchievementsIds = achievementsIds;
            this.Stats = stats;
        }

        public CommandMasterGetUserGameStatsResult(DataPacket dataPacket, BinaryReaderWrapper reader) : base(
            dataPacket,
            reader)
        {
            var achievementsIdsCount = reader.ReadUInt16();
            var achievementsIds = new string[achievementsIdsCount];
            for (var i = 0; i < achievementsIdsCount; i++)
            {
                achievementsIds[i] = reader.ReadString();
            }

            this.AchievementsIds = achievementsIds;

            var statsCount = reader.ReadUInt16();
            var stats = new GameStat[statsCount];
            for (var i = 0; i < statsCount; i++)
            {
                // Arguments evaluate left to right, so each id is read before its value, matching
                // the two Add calls in Serialize.
                stats[i] = new GameStat(reader.ReadString(), reader.ReadInt32());
            }

            this.Stats = stats;
        }

        protected override void Serialize(BytesList data)
        {
            // Both lists are limited to 65535 entries by their ushort counts. An empty array
            // writes a zero count, and the reader turns that back into an empty array.
            data.Add((ushort)this.AchievementsIds.Length);
            foreach (var achievementId in this.AchievementsIds)
            {
                data.Add(achievementId);
            }

            data.Add((ushort)this.Stats.Length);
            foreach (var stat in this.Stats)
            {
                data.Add(stat.Id);
                data.Add(stat.Value);
            }
        }
    }
}
