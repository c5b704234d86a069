/*
 * Connection type used by the UDP client: it holds the Lidgren NetConnection, uses the empty
 * crypto provider, and keeps ClientAddress set to the remote endpoint, or "unknown" when no
 * connection is assigned.
 */
namespace BelnoFen.GameEngine.Common.Network.RUDP
{
    using BelnoFen.GameEngine.Common.Cryptography;
    using Lidgren.Network;

    public class LidgrenSocketConnection : NetworkConnection
    {
        private NetConnection lidgrenNetConnection;

        public LidgrenSocketConnection()
        {
            this.CryptoProvider = EmptyCryptoProvider.Instance;
        }

        public NetConnection LidgrenNetConnection
        {
            get
            {
                return this.lidgrenNetConnection;
            }

            set
            {
                this.lidgrenNetConnection = value;
                this.ClientAddress = value?.RemoteEndPoint.ToString() ?? "unknown";
            }
        }
    }
}
