/*
 * Carries a shared key and IV under SetupEncryptionResult. Each array is written as a ushort
 * length followed by its bytes, key first and then IV. The reader constructor reads them in that
 * order.
 */
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandSetupEncryptionResult : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly byte[] CryptoSharedIv;

        [NotNull]
        public readonly byte[] CryptoSharedKey;

        public CommandSetupEncryptionResult(
            [NotNull] byte[] cryptoSharedKey,
            [NotNull] byte[] cryptoSharedIv)
            : base(CommandNameMaster.SetupEncryptionResult)
        {
            this.CryptoSharedKey = cryptoSharedKey;
            this.CryptoSharedIv = cryptoSharedIv;
        }

        public CommandSetupEncryptionResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // Each ReadUInt16 runs just before its ReadBytes, so the key's length and bytes are
            // consumed before the IV's. Both arrays must fit within a ushort length.
            this.CryptoSharedKey = reader.ReadBytes(reader.ReadUInt16());
            this.CryptoSharedIv = reader.ReadBytes(reader.ReadUInt16());
        }

        protected override void Serialize(BytesList data)
        {
            data.Add((ushort)this.CryptoSharedKey.Length);
            data.Add(this.CryptoSharedKey);
            data.Add((ushort)this.CryptoSharedIv.Length);
            data.Add(this.CryptoSharedIv);
        }
    }
}
