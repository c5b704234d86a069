/*
 * Answers a login with either an error code or a token file. The first byte is always the
 * MasterLoginErrorCode. Only when that code is None does a serialized MasterTokenFile string
 * follow. On receipt, the string is rebuilt through MasterTokenFileUtility.FromString, using the
 * public key XML and game key from GameInfoProvider.
 */
using System;
using System.Reflection;
using BelnoFen.Common.MasterToken;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterLoginResult : BaseCommand<CommandNameMaster>
    {
        public readonly MasterLoginErrorCode ErrorCode;

        [CanBeNull]
        public readonly MasterTokenFile? MasterTokenFile;

        public CommandMasterLoginResult([NotNull] MasterTokenFile masterTokenFile)
            : base(CommandNameMaster.LoginResult)
        {
            this.MasterTokenFile = masterTokenFile;
            this.ErrorCode = MasterLoginErrorCode.None;
        }

        /// <summary>
        /// Leaves MasterTokenFile null. Pass a code other than None here, because Serialize writes
        /// a token whenever the code is None.
        /// </summary>
        public CommandMasterLoginResult(MasterLoginErrorCode errorCode) : base(CommandNameMaster.LoginResult)
        {
            this.ErrorCode = errorCode;
        }

        public CommandMasterLoginResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.ErrorCode = (MasterLoginErrorCode)reader.ReadByte();
            // Any error code ends the message at this point, so MasterTokenFile stays null.
            if (this.ErrorCode != MasterLoginErrorCode.None)
            {
                return;
            }

            var serializedData = reader.ReadString();

            try
            {
                this.MasterTokenFile = MasterTokenFileUtility.FromString(
                    serializedData,
                    GameInfoProvider.GameCryptoPublicKeyXml,
                    GameInfoProvider.GameKey);
            }
            catch (Exception ex)
            {
                // A token that fails to parse is logged and not rethrown. The command still builds
                // with ErrorCode None and a null MasterTokenFile, so receivers must check both
                // fields.
                Global.Logger.WriteException(ex, "Error on MasterLoginResult");
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.Add((byte)this.ErrorCode);
            if (this.ErrorCode != MasterLoginErrorCode.None)
            {
                return;
            }

            var masterTokenSerialized
                = MasterTokenFileUtility.Serialize(this.MasterTokenFile.Value);
            data.Add(masterTokenSerialized);
        }
    }
}
