/*
 * Connects DataPacket with Lidgren messages. It checks an incoming size prefix against a
 * configured maximum, and it serializes an outgoing packet into a NetOutgoingMessage. The packet
 * is sent with a delivery method and channel chosen from its command id. In builds that define
 * DEBUG_NETWORKING, the serialized bytes can be parsed back to check that they decode into a
 * command.
 */
namespace BelnoFen.GameEngine.Common.Network.RUDP
{
    using System;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;
    using Lidgren.Network;

    public class LidgrenSocketMessageUtility
    {
        private readonly ILogger logger;

        private readonly uint maxDataPacketSize;

        public LidgrenSocketMessageUtility(ILogger logger, uint maxDataPacketSize)
        {
            this.logger = logger;
            this.maxDataPacketSize = maxDataPacketSize;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed unless
        /// DEBUG_NETWORKING is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_NETWORKING")]
        public static void TestDataPacketParsing(
            ByteArraySegment data,
            INetworkConnection connection)
        {
            if (connection.CryptoProvider == null
                || connection.CryptoProvider is BelnoFen.GameEngine.Common.Cryptography.RSACryptoProvider)
            {
                // no parsing on the client side before the server will start its secure data flow
                return;
            }

            try
            {
                // Parses with the connection's current providers and binds the result to a
                // command, then disposes that command. Any failure is only logged, so this test
                // never interrupts the caller.
                var packet = DataPacket.Parse(
                    size: DataPacketSize.Read(data.Data),
                    binaryData: data,
                    cryptoProvider: connection.CryptoProvider,
                    compressionProvider: connection.CompressionProvider);

                var command = Global.NetworkCommandBinder.Invoke(packet);
                command.Dispose();
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(
                    ex,
                    "Failed command test: unable to parse serialized command (2)");
            }
        }

        /// <summary>
        /// Gets and validates the size of the data packet.
        /// </summary>
        /// <param name="message">The incoming message.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="dataPacketSize">Size of the data packet.</param>
        public bool GetAndValidateDataPacketSize(
            NetIncomingMessage message,
            LidgrenSocketConnection connection,
            out DataPacketSize dataPacketSize)
        {
            // The size is read from the start of the message data and compared including its own
            // prefix. For example, with a maximum of 1000, a packet whose size with prefix is 1001
            // is logged against the connection and rejected.
            dataPacketSize = DataPacketSize.Read(message.Data);

            var size = dataPacketSize.SizeWithLengthHeader;

            if (size > this.maxDataPacketSize)
            {
                this.logger.Write(
                    $"Max dataPacket size exceeded: {size} > {this.maxDataPacketSize}",
                    LogSeverity.Error,
                    connection);

                return false;
            }

            // all ok
            return true;
        }

        /// <summary>
        /// Sends the data packet.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="dataPacket">The data packet.</param>
        /// <param name="message">The outgoing Lidgren message (is returned by this method).</param>
        /// <param name="disposeDatapacket">If set to true dispose datapacket.</param>
        public NetSendResult SendMessage(
            LidgrenSocketConnection connection,
            DataPacket dataPacket,
            out NetOutgoingMessage message,
            bool disposeDatapacket)
        {
            var netConnection = connection.LidgrenNetConnection;

            // ToBytes returns a pooled buffer. Its bytes are copied into the Lidgren message
            // before the buffer is returned, so the buffer must not be used after that.
            var buffer = dataPacket.ToBytes(connection.CryptoProvider, connection.CompressionProvider);

            message = netConnection.Peer.CreateMessage(buffer.Length);
            message.Write(buffer.Data, 0, buffer.Length);

            Global.BufferManager.ReturnBuffer(ref buffer);

            // Delivery method and channel are looked up from the header's command id before the
            // optional Dispose below.
            CommandTransferModeHelper.GetMessageConfiguration(
                dataPacket.Header.CommandId,
                out var method,
                out var numberOfChannel);

            // The message already holds a copy of the bytes, so disposing the packet before
            // sending is possible; when the flag is false, the caller still owns the packet.
            if (disposeDatapacket)
            {
                dataPacket.Dispose();
            }

            // Lidgren's send result is returned as it is, and the filled message is also handed
            // back through the out parameter.
            return netConnection.SendMessage(message, method, numberOfChannel);
        }
    }
}
