/*
 * Sets or clears one achievement under SetAchievement. The payload is an achievement id string
 * followed by the IsActive boolean. The reader constructor reads the two in the same order
 * Serialize writes them. The same id-and-flag pair appears in GameAchievementDelta.
 */
using System;
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandSetAchievement : BaseCommand<CommandNameCore>
    {
        [NotNull]
        public readonly String AchievementId;

        public readonly bool IsActive;

        public CommandSetAchievement([NotNull] string achievementId, bool isActive)
            : base(CommandNameCore.SetAchievement)
        {
            this.AchievementId = achievementId;
            this.IsActive = isActive;
        }

        public CommandSetAchievement(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.AchievementId = reader.ReadString();
            this.IsActive = reader.ReadBoolean();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.AchievementId);
            data.Add(this.IsActive);
        }
    }
}
