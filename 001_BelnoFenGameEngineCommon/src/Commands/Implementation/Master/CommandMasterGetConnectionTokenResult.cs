/*
 * Reply carrying a connection token and a private key, sent only after two gating flags. The body
 * is the authenticated flag; then, only when authenticated, the allowed flag; then, only when
 * allowed, the token and the key. For example, when not authenticated the body is a single false,
 * and the receiver sees IsAllowed as false and both strings as null.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetConnectionTokenResult : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetConnectionTokenResult"/> class.
        /// </summary>
        public CommandMasterGetConnectionTokenResult(
            bool isAuthenticated,
            bool isAllowed,
            string connectionToken,
            string privateKeyClient)
            : base(CommandNameMaster.GetConnectionTokenResult)
        {
            this.IsAuthenticated = isAuthenticated;
            this.IsAllowed = isAllowed;
            this.ConnectionToken = connectionToken;
            this.PrivateKeyClient = privateKeyClient;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetConnectionTokenResult"/> class.
        /// </summary>
        public CommandMasterGetConnectionTokenResult(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.IsAuthenticated = reader.ReadBoolean();
            // The sender writes nothing after a false flag, so reading must stop here too.
            if (!this.IsAuthenticated)
            {
                return;
            }

            // When not allowed the body ends, and the token and key stay null on the receiver.
            this.IsAllowed = reader.ReadBoolean();
            if (!this.IsAllowed)
            {
                return;
            }

            this.ConnectionToken = reader.ReadString();
            this.PrivateKeyClient = reader.ReadString();
        }

        public readonly string ConnectionToken;
        public readonly bool IsAllowed;
        public readonly bool IsAuthenticated;
        public readonly string PrivateKeyClient;

        protected override void Serialize(BytesList data)
        {
            // These gates must stay in step with the reading constructor above.
            data.Add(this.IsAuthenticated);
            if (!this.IsAuthenticated)
            {
                return;
            }

            data.Add(this.IsAllowed);
            if (!this.IsAllowed)
            {
                return;
            }

            data.Add(this.ConnectionToken);
            data.Add(this.PrivateKeyClient);
        }
    }
}
