/*
 * Connects to the server over TCP with SocketAsyncEventArgs. ConnectInternal waits up to the
 * connecting timeout on connectDone, then starts a self-rearming receive loop that appends bytes
 * to the connection stream and parses packets through TcpSocketUtility. Sends run one at a time:
 * sendDone is the gate, and the send completion returns the pooled buffer and reopens it.
 * OnDisconnecting waits for any send or receive in flight before it shuts the socket down.
 */
namespace BelnoFen.GameEngine.Common.Network.TCP
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;

    public class TcpSocketClient<TSocketConnection> : BaseNetworkClient<TSocketConnection>
        where TSocketConnection : NetworkConnection, new()
    {
        /// <summary>
        /// Signalled by the connect completion, by OnDisconnecting to abort a pending connect, and
        /// by ConnectInternal's finally.
        /// </summary>
        private readonly AutoResetEvent connectDone = new AutoResetEvent(false);

        private readonly SocketAsyncEventArgs connectEventArgs;

        /// <summary>
        /// One receive args object with a single buffer of defaultBufferSize is reused for every
        /// read, so only one receive may be outstanding at a time.
        /// </summary>
        private readonly SocketAsyncEventArgs receiveEventArgs;

        private readonly SocketAsyncEventArgs sendEventArgs;

        private Socket clientSocket;

        /// <summary>
        /// Auto-reset events created in the signalled state once connected; OnDisconnecting waits
        /// on them so teardown does not overlap a running receive or send.
        /// </summary>
        private AutoResetEvent receiveDone;

        /// <summary>
        /// Holds the pooled segment of the send in flight so the completion handler can return it
        /// to the BufferManager.
        /// </summary>
        private ByteArraySegment sendByteArraySegment;

        private AutoResetEvent sendDone;

        public TcpSocketClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            Func<INetworkCommand, INetworkCommand> priorityCommandExecutionFunc,
            ILogger logger,
            string serverHost,
            ushort serverPort,
            uint bufferSize,
            uint maxDataPacketSize,
            TimeSpan connectionTimeout,
            TimeSpan connectingTimeout)
            : base(
                commandBinder,
                priorityCommandExecutionFunc,
                logger,
                serverHost,
                serverPort,
                bufferSize,
                maxDataPacketSize,
                connectionTimeout,
                connectingTimeout,
                true)
        {
            this.receiveEventArgs = new SocketAsyncEventArgs();
            this.receiveEventArgs.Completed += this.ReceiveCompletedHandler;
            // The receive buffer and both socket buffer sizes use the same defaultBufferSize, so
            // one read returns at most that many bytes.
            this.receiveEventArgs.SetBuffer(new byte[this.defaultBufferSize], 0, (int)this.defaultBufferSize);

            this.sendEventArgs = new SocketAsyncEventArgs();
            this.sendEventArgs.Completed += this.SendCompletedHandler;

            this.connectEventArgs = new SocketAsyncEventArgs();
            this.connectEventArgs.Completed += this.ProcessConnect;
        }

        public override NetworkProtocol Protocol => NetworkProtocol.TCP;

        public override void FlushSendQueue()
        {
        }

        protected override void ConnectInternal()
        {
            try
            {
                var ipAddress = DnsHelper.ResolveAddress(this.serverHost);
                if (ipAddress == null)
                {
                    this.Logger.Write("Cannot resolve address: " + this.serverHost, LogSeverity.Important);
                    throw new SocketException((int)SocketError.HostNotFound);
                }

                this.connectEventArgs.RemoteEndPoint = new IPEndPoint(ipAddress, this.serverPort);

                this.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Nagle is disabled so small command packets go out at once and are not held back
                // for batching.
                this.clientSocket.NoDelay = true;
                this.clientSocket.SendBufferSize = (int)this.defaultBufferSize;
                this.clientSocket.ReceiveBufferSize = (int)this.defaultBufferSize;

                this.connectDone.Reset();
                this.clientSocket.ConnectAsync(this.connectEventArgs);
                // A connect with no completion within ConnectingTimeout closes the socket and
                // throws; for example, with a 3 s timeout the caller blocks for at most 3 s here.
                if (!this.connectDone.WaitOne(this.ConnectingTimeout))
                {
                    this.clientSocket.Close();

                    // timeout - no answer
                    throw new TimeoutException("Connecting timeout: no server answer received");
                }

                // A cancel is checked before the socket result, so a cancelled attempt reports a
                // cancel rather than a socket error; either closes the socket, as a timeout does.
                if (!this.IsConnecting)
                {
                    this.clientSocket.Close();
                    throw new OperationCanceledException("Connection cancelled");
                }

                // OnDisconnecting writes ConnectionAborted into this field during a connect, so an
                // abort also ends up in this exception; it is read before the close, which ends a
                // connect still pending with its own error.
                if (this.connectEventArgs.SocketError != SocketError.Success)
                {
                    var socketError = this.connectEventArgs.SocketError;
                    this.clientSocket.Close();
                    throw new SocketException((int)socketError);
                }

                var connection = new TSocketConnection();
                connection.Init(this.clientSocket, this.defaultBufferSize);
                // The receive args carry the connection as their user token, and the connection
                // keeps the args, which links the receive loop to this connection.
                this.receiveEventArgs.UserToken = connection;
                connection.ReceiveEventArgs = this.receiveEventArgs;

                this.SetConnection(connection);

                // Both gates start signalled so that the first send and the first teardown do not
                // block.
                this.sendDone = new AutoResetEvent(true);
                this.receiveDone = new AutoResetEvent(true);
                this.Logger.Write(
                    $"Socket-client connected to: {ipAddress}:{this.serverPort} (TCP)",
                    LogSeverity.Information);

                // A false result means the receive finished synchronously and Completed will not
                // be raised, so the handler is called directly.
                if (!this.clientSocket.ReceiveAsync(this.receiveEventArgs))
                {
                    this.ReceiveCompletedHandler(this, this.receiveEventArgs);
                }
            }
            finally
            {
                this.connectDone.Set();
            }
        }

        protected override void OnDisconnecting(bool isConnectionDropped)
        {
            if (this.IsConnecting)
            {
                this.connectEventArgs.SocketError = SocketError.ConnectionAborted;
                this.connectDone.Set();
            }

            // Each wait lasts up to connectionTimeout for an in-flight receive or send to finish;
            // both events are then set so later senders are not left blocked. The events exist
            // only once a connect has succeeded, so a first connect attempt has none to wait on.
            this.receiveDone?.WaitOne(this.connectionTimeout);
            this.sendDone?.WaitOne(this.connectionTimeout);
            this.receiveDone?.Set();
            this.sendDone?.Set();

            var tmpConnection = this.Connection;
            if (tmpConnection == null)
            {
                return;
            }

            var socket = tmpConnection.Socket;
            try
            {
                this.Logger.Write("-- Closed connection", LogSeverity.Information, tmpConnection);

                // Only a connected socket is shut down in both directions and then closed with a
                // one-second timeout for unsent data; a failed Shutdown is ignored so Close still
                // runs. A socket the peer has already dropped is just closed.
                if (socket.Connected)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        socket.Close(1000);
                    }
                }
                else
                {
                    socket.Close();
                }
            }
            catch (Exception ex)
            {
                this.Logger.WriteException(ex, "Error disconnecting socket");
            }
            finally
            {
                this.receiveEventArgs.UserToken = null;
            }
        }

        protected override void SendInternal(DataPacket dataPacket, bool disposeDatapacket)
        {
            if (!this.IsConnected)
            {
                return;
            }

            // Takes the single send slot; the auto-reset event lets one caller through and stays
            // closed until SendCompletedHandler sets it.
            this.sendDone.WaitOne();

            // Checked again because the connection may have dropped while this thread was waiting
            // for the slot.
            if (!this.IsConnected)
            {
                return;
            }

            var localConnection = this.Connection;

            // combine all of data packets into a single one
            var byteArraySegment = dataPacket.ToBytes(localConnection.CryptoProvider, localConnection.CompressionProvider);

            // send size + data packet in one truck
            this.sendByteArraySegment = byteArraySegment;
            this.sendEventArgs.SetBuffer(byteArraySegment.Data, 0, byteArraySegment.Length);

            try
            {
                // A synchronous completion does not raise Completed, so the handler is called here
                // to free the buffer and reopen the gate; a send that throws does the same below.
                if (!localConnection.Socket.SendAsync(this.sendEventArgs))
                {
                    this.SendCompletedHandler(this, this.sendEventArgs);
                }
            }
            catch (SocketException ex)
            {
                this.Logger.Write("Socket exception: " + ex.SocketErrorCode, LogSeverity.Warning);
                this.SendCompletedHandler(this, this.sendEventArgs);
            }
            catch (Exception ex)
            {
                this.Logger.WriteException(ex, "Network exception", localConnection);
                this.SendCompletedHandler(this, this.sendEventArgs);
            }
        }

        private void ProcessConnect(object sender, SocketAsyncEventArgs e)
        {
            this.connectDone.Set();
        }

        /// <summary>
        /// Runs once for each completed receive and re-arms the next receive itself; a synchronous
        /// completion recurses into this handler.
        /// </summary>
        private void ReceiveCompletedHandler(object sender, SocketAsyncEventArgs receiveEventArgs)
        {
            this.receiveDone.Set();

            try
            {
                // True means the connection was closed, either by the peer or because parsing
                // asked for it, so no further receive is issued.
                if (TcpSocketUtility.ProcessTcpSocketReceive(this, receiveEventArgs, this.Connection))
                {
                    // close connection
                    return;
                }

                // read again
                if (!this.Connection.Socket.ReceiveAsync(receiveEventArgs))
                {
                    this.ReceiveCompletedHandler(this, receiveEventArgs);
                }
            }
            catch (Exception ex)
            {
                // Any error in the receive path, such as a null Connection after teardown, is
                // logged and drops the connection.
                this.Logger.WriteException(ex, "Connection exception");
                this.DisconnectInternal(true);
            }
            finally
            {
                this.receiveDone.Set();
            }
        }

        /// <summary>
        /// Returns the pooled send buffer before reopening the gate, so the next SendInternal never
        /// overwrites a segment that is still held.
        /// </summary>
        private void SendCompletedHandler(object sender, SocketAsyncEventArgs e)
        {
            Global.BufferManager.ReturnBuffer(ref this.sendByteArraySegment);
            this.sendDone.Set();
        }
    }
}
