/*
 * Asks to link an existing account, given by email and password, under SteamRegisterExistingUser.
 * Serialize writes both as strings, email first and then password. The reader constructor reads
 * them back in that same order, so changing the order on only one side would swap the two fields.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSteamRegisterExistingUser : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string Email;

        [NotNull]
        public readonly string Password;

        public CommandMasterSteamRegisterExistingUser([NotNull] string email, [NotNull] string password)
            : base(CommandNameMaster.SteamRegisterExistingUser)
        {
            this.Email = email;
            this.Password = password;
        }

        public CommandMasterSteamRegisterExistingUser(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.Email = reader.ReadString();
            this.Password = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.Email);
            data.Add(this.Password);
        }
    }
}
