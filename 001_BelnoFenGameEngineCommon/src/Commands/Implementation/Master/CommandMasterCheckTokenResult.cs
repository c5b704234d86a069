/*
 * Reply to a token check, with a body whose later fields depend on earlier flags: the token and
 * the authenticated flag; then, only when authenticated, the allowed flag; then, only when
 * allowed, the user id, name and public key. The reading constructor and Serialize must keep
 * exactly the same order and gates. Fields that are skipped keep their defaults of false, 0 or
 * null on the receiver, even if the sender had set them.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterCheckTokenResult : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterCheckTokenResult"/> class.
        /// </summary>
        public CommandMasterCheckTokenResult(
            string connectionToken,
            bool isAuthenticated,
            bool isAllowed,
            ulong userId,
            string userName,
            string publicKeyClient)
            : base(CommandNameMaster.CheckTokenResult)
        {
            this.ConnectionToken = connectionToken;
            this.IsAuthenticated = isAuthenticated;
            this.IsAllowed = isAllowed;
            this.UserId = userId;
            this.UserName = userName;
            this.PublicKeyClient = publicKeyClient;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterCheckTokenResult"/> class.
        /// </summary>
        public CommandMasterCheckTokenResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.ConnectionToken = reader.ReadString();
            this.IsAuthenticated = reader.ReadBoolean();
            // The sender stops after this flag when it is false, so reading further would run into
            // data that was never written.
            if (!this.IsAuthenticated)
            {
                return;
            }

            this.IsAllowed = reader.ReadBoolean();
            // Same rule as above: when IsAllowed is false the body ends here, and the user fields
            // stay 0 and null.
            if (!this.IsAllowed)
            {
                return;
            }

            this.UserId = reader.ReadUInt64();
            this.UserName = reader.ReadString();
            this.PublicKeyClient = reader.ReadString();
        }
        
        public readonly string ConnectionToken;
        public readonly bool IsAllowed;
        public readonly bool IsAuthenticated;
        public readonly string PublicKeyClient;
        public readonly ulong UserId;
        public readonly string UserName;

        protected override void Serialize(BytesList data)
        {
            data.Add(this.ConnectionToken);
            data.Add(this.IsAuthenticated);
            // This gate, and the one below, mirror the reading constructor; removing either would
            // break how the two sides read the byte layout.
            if (!this.IsAuthenticated)
            {
                return;
            }

            data.Add(this.IsAllowed);
            if (!this.IsAllowed)
            {
                return;
            }

            data.Add(this.UserId);
            data.Add(this.UserName);
            data.Add(this.PublicKeyClient);
        }
    }
}
