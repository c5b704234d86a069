/*
 * A peer over one connection type: it exposes a logger and a maximum packet size, takes each
 * received packet with its size, and closes connections.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using BelnoFen.GameEngine.Common.Logging;

    public interface INetworkPeer<TNetworkConnection>
        where TNetworkConnection : INetworkConnection
    {
        ILogger Logger { get; }

        uint MaxDataPacketSize { get; }

        void CloseConnection(TNetworkConnection connection);

        void OnDataPacketReceived(TNetworkConnection connection, byte[] dataPacketData, DataPacketSize dataPacketSize);
    }
}
