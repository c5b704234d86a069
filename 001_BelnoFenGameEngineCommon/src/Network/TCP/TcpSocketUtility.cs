/*
 * Turns one completed TCP receive into either a logged close or appended stream data that is
 * parsed into packets; a true result tells the caller to stop issuing receives.
 */
namespace BelnoFen.GameEngine.Common.Network.TCP
{
    using System.IO;
    using System.Net.Sockets;
    using BelnoFen.GameEngine.Common.Logging;

    public static class TcpSocketUtility
    {
        public static bool ProcessTcpSocketReceive<TSocketConnection>(
            INetworkPeer<TSocketConnection> networkPeer,
            SocketAsyncEventArgs receiveEventArgs,
            TSocketConnection connection)
            where TSocketConnection : NetworkConnection
        {
            var bytesTransferred = receiveEventArgs.BytesTransferred;
            // Zero bytes with Success means the peer closed the socket in an orderly way;
            // Interrupted and Shutdown are also logged as normal closes, while any other error is
            // logged at error level as dropped.
            if (bytesTransferred == 0 || receiveEventArgs.SocketError != SocketError.Success)
            {
                // Socket interrupted or shutted-down - normal
                var isDisconnectedNormally = receiveEventArgs.SocketError == SocketError.Success
                                             || receiveEventArgs.SocketError == SocketError.Interrupted
                                             || receiveEventArgs.SocketError == SocketError.Shutdown;
                networkPeer.Logger.Write(
                    $"-- Connection with {connection.ClientAddress} {(isDisconnectedNormally ? "closed" : "dropped with error=" + receiveEventArgs.SocketError)} --",
                    isDisconnectedNormally ? LogSeverity.Information : LogSeverity.Error);
                networkPeer.CloseConnection(connection);
                return true;
            }

            var stream = connection.MemoryStream;
            // New bytes are appended after any partial packet left over from earlier reads, so
            // packets split across receives are put back together before parsing.
            stream.Seek(0, SeekOrigin.End);
            stream.Write(receiveEventArgs.Buffer, receiveEventArgs.Offset, bytesTransferred);
            return NetworkReadUtility.ProcessReceive(networkPeer, connection);
        }
    }
}
