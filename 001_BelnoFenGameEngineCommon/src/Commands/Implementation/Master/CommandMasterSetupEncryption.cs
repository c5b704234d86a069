/*
 * Sends a server public key as a single string under SetupEncryption. The reader constructor reads
 * back the one string Serialize writes. This class does not check the string's format, so
 * PublicKeyServer holds whatever the sender put in.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterSetupEncryption : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly string PublicKeyServer;

        public CommandMasterSetupEncryption([NotNull] string publicKeyServer)
            : base(CommandNameMaster.SetupEncryption)
        {
            this.PublicKeyServer = publicKeyServer;
        }

        public CommandMasterSetupEncryption(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.PublicKeyServer = reader.ReadString();
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.PublicKeyServer);
        }
    }
}
