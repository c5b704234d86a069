/*
 * Reports whether a MasterSetUserGameStats request succeeded. The whole payload is one boolean,
 * written by Serialize and read back by the reader constructor. Nothing else travels with it, so a
 * false result carries no reason.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSetUserGameStatsResult : BaseCommand<CommandNameMaster>
    {
        public readonly bool IsSuccess;

        public CommandMasterSetUserGameStatsResult(bool isSuccess)
            : base(CommandNameMaster.SetUserGameStatsResult)
        {
            this.IsSuccess = isSuccess;
        }

        public CommandMasterSetUserGameStatsResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.IsSuccess = reader.ReadBoolean();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.IsSuccess);
        }
    }
}
