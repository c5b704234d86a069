/*
 * Sends the chosen user name under SelectUsername as a single string. Serialize writes only
 * UserName and the reader constructor reads only it back.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSelectUsername : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string UserName;

        /// <summary>
        /// No length or character rules are applied here, so the given string goes on the wire
        /// unchanged.
        /// </summary>
        public CommandMasterSelectUsername([NotNull] string userName)
            : base(CommandNameMaster.SelectUsername)
        {
            this.UserName = userName;
        }

        public CommandMasterSelectUsername(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.UserName = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.UserName);
        }
    }
}
