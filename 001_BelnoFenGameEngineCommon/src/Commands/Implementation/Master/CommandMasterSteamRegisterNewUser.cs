/*
 * Requests SteamRegisterNewUser with an empty payload. Both Serialize and the reader constructor
 * do nothing, so the command name alone is the request. This differs from the existing-user
 * variant, which sends an email and password.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSteamRegisterNewUser : BaseCommand<CommandNameMaster>
    {
        public CommandMasterSteamRegisterNewUser()
            : base(CommandNameMaster.SteamRegisterNewUser)
        {
        }

        public CommandMasterSteamRegisterNewUser(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
        }

        protected override void Serialize(BytesList data)
        {
        }
    }
}
