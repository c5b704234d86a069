/*
 * Extracts complete length-prefixed packets from a connection's receive buffer and hands each one
 * to the peer. Partial state lives on the connection: once a size header has been read,
 * IsReceivingDataPacket and ReceivingDataPacketSize hold it, so the next call can finish the
 * packet without reading the header again. After every complete packet the remaining bytes move to
 * the start of the stream, so each packet passed to OnDataPacketReceived begins at index 0 of the
 * buffer.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System;
    using System.IO;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Logging;

    public static class NetworkReadUtility
    {
        /// <summary>
        /// Returns true only when the connection was closed because a packet exceeded the peer's
        /// limit; otherwise it returns false with the stream holding just the unread bytes.
        /// </summary>
        public static bool ProcessReceive<TNetworkConnection>(
            INetworkPeer<TNetworkConnection> networkPeer,
            TNetworkConnection connection)
            where TNetworkConnection : NetworkConnection
        {
            var connectionMemoryStream = connection.MemoryStream;
            uint readPosition = 0;

            while (true)
            {
                // reading the size
                DataPacketSize dataPacketSize;
                if (!connection.IsReceivingDataPacket)
                {
                    // check if we have the enough data to read the size field
                    if ((connectionMemoryStream.Length - readPosition)
                        < 4)
                    {
                        break;
                    }

                    connectionMemoryStream.Seek(readPosition, SeekOrigin.Begin);
                    dataPacketSize = DataPacketSize.Read(connection.BinaryReader);
                    // The limit is checked against the total including the header, before any
                    // payload is waited for.
                    if (dataPacketSize.SizeWithLengthHeader > networkPeer.MaxDataPacketSize)
                    {
                        // we received too big data packet which can lead to resource consuption attack
                        networkPeer.Logger.Write(
                            $"Max dataPacket size exceeded: {dataPacketSize.SizeWithLengthHeader} > {networkPeer.MaxDataPacketSize}",
                            LogSeverity.Error,
                            connection);
                        networkPeer.CloseConnection(connection);
                        return true;
                    }

                    connection.ReceivingDataPacketSize = dataPacketSize;
                    connection.IsReceivingDataPacket = true;
                }
                else
                {
                    // we are receiving data packet - just get the size
                    dataPacketSize = connection.ReceivingDataPacketSize;
                }

                // check if we have the full message in the MemoryStream
                if ((connectionMemoryStream.Length - readPosition)
                    < dataPacketSize.SizeWithLengthHeader)
                {
                    break;
                }

                // Cleared before the callback so the next pass of the loop reads a fresh size
                // header.
                connection.IsReceivingDataPacket = false;

                networkPeer.OnDataPacketReceived(
                    connection,
                    connectionMemoryStream.GetBuffer(),
                    dataPacketSize);

                // With 500 bytes buffered and a 302-byte packet, readPosition becomes 302, the
                // last 198 bytes move to the front, and the loop starts again at 0.
                readPosition += dataPacketSize.SizeWithLengthHeader;

                if (readPosition >= connectionMemoryStream.Length)
                {
                    break;
                }

                // We have more data in the MemoryStream
                // move the cursor to the end of the message (end of current command)
                var remainedSize = connectionMemoryStream.Length - readPosition;

                // copy the remained bytes to the beginning of the memorystream
                MoveMemoryStreamData(connectionMemoryStream, readPosition, (int)remainedSize);

                // restart the read position
                readPosition = 0;
            }

            var remainedMemoryStreamSize = connectionMemoryStream.Length - readPosition;

            if (remainedMemoryStreamSize <= 0)
            {
                // reset the MemoryStream if all its content has been read
                connectionMemoryStream.SetLength(0);
            }
            else
            {
                // we have incompleted data inside the MemoryStream
                // copy the remained bytes to the beginning of the memorystream
                MoveMemoryStreamData(connectionMemoryStream, readPosition, (int)remainedMemoryStreamSize);
            }

            return false;
        }

        /// <summary>
        /// Shifts the bytes from newBeginPosition onward to offset 0 in place and truncates the
        /// stream to them, leaving its position at 0.
        /// </summary>
        private static void MoveMemoryStreamData(
            MemoryStream memoryStream,
            uint newBeginPosition,
            int remainedLength)
        {
            var buffer = memoryStream.GetBuffer();

            // copy the remained bytes to the beginning of the memorystream
            Buffer.BlockCopy(buffer, (int)newBeginPosition, buffer, 0, remainedLength);

            // ensure the position is at the start of the stream
            memoryStream.Seek(0, SeekOrigin.Begin);

            // truncate the memory stream to the remained data
            memoryStream.SetLength(remainedLength);
        }
    }
}
