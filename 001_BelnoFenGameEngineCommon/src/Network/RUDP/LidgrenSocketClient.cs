/*
 * Runs the client side of a reliable-UDP link over a Lidgren NetPeer. ConnectInternal builds the
 * peer, starts a background processing thread and then blocks until that thread reports the
 * Connected status, the connecting timeout passes, or OnDisconnecting aborts the attempt. The
 * processing thread reads every queued Lidgren message: it logs library diagnostics, reacts to
 * status changes, and hands data payloads to the base class. Both threads share networkClient,
 * processingThread and three wait handles, which is why the order of resets and sets in
 * ConnectInternal matters. While connected, each PopReceivedCommands call flushes the send queue
 * at least every four seconds.
 */
namespace BelnoFen.GameEngine.Common.Network.RUDP
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net.Sockets;
    using System.Threading;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using Lidgren.Network;

    public class LidgrenSocketClient<TSocketConnection> : BaseNetworkClient<TSocketConnection>
        where TSocketConnection : LidgrenSocketConnection, new()
    {
        /// <summary>
        /// Signalled by the processing thread on Connected, by OnDisconnecting on abort, and at the
        /// end of every ConnectInternal; ConnectInternal resets it before starting the peer so a
        /// stale signal cannot end its wait early.
        /// </summary>
        private readonly AutoResetEvent connectingAttemptComplete = new AutoResetEvent(false);

        /// <summary>
        /// Manual-reset gate that the processing thread waits on while a connect is in progress;
        /// ConnectInternal's finally opens it so data or disconnect messages that arrived early can
        /// go on.
        /// </summary>
        private readonly ManualResetEvent connectionEstablishedOrFailed = new ManualResetEvent(false);

        private readonly string applicationName;

        private readonly LidgrenSocketMessageUtility lidgrenSocketMessageUtility;

        /// <summary>
        /// Measures the time since the send queue was last flushed; it is restarted on Connected
        /// and whenever PopReceivedCommands sees more than 4000 ms elapsed.
        /// </summary>
        private readonly Stopwatch stopwatchSendQueueFlush = new Stopwatch();

        /// <summary>
        /// Pair waited on by AwaitConnectedEvent: index 0 is connect completion and index 1 is the
        /// stop event of the current processing thread, so either one releases the waiter.
        /// </summary>
        private WaitHandle[] connectionAwaitHandles;

        /// <summary>
        /// Set by OnDisconnecting during a connect so that ConnectInternal throws
        /// ConnectionAborted; ConnectInternal clears it at its start and again before throwing.
        /// </summary>
        private bool isConnectionAborted;

        private NetPeer networkClient;

        /// <summary>
        /// Non-null while a processing cycle is meant to run; Dispose and ConnectInternal use it as
        /// the "already started" marker.
        /// </summary>
        private Thread processingThread;

        /// <summary>
        /// A new event is created for each connect; setting it makes that connect's processing
        /// thread leave its wait loop.
        /// </summary>
        private ManualResetEvent processingThreadStopEvent;

        public LidgrenSocketClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            Func<INetworkCommand, INetworkCommand> priorityCommandExecutionFunc,
            ILogger logger,
            string serverHost,
            ushort serverPort,
            uint bufferSize,
            uint maxDataPacketSize,
            TimeSpan connectionTimeout,
            TimeSpan connectingTimeout,
            string applicationName)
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
            // The utility is built with the logger and the maximum packet size, and it does both
            // the sending and the size validation of received data.
            this.lidgrenSocketMessageUtility = new LidgrenSocketMessageUtility(this.Logger, this.MaxDataPacketSize);
            this.applicationName = applicationName;
        }

        public override NetworkProtocol Protocol => NetworkProtocol.UDP;

        /// <summary>
        /// Only disconnects when a processing thread exists, so disposing a client that never
        /// connected goes straight to the base Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (this.processingThread != null)
            {
                this.DisconnectInternal(false);
            }

            base.Dispose();
        }

        public override void FlushSendQueue()
        {
            this.networkClient.FlushSendQueue();
        }

        public override INetworkCommand[] PopReceivedCommands()
        {
            // Flushes the send queue about every 4 s of polling while connected; for example, when
            // polled every 16 ms, the 251st poll after a restart (about 4016 ms) triggers the
            // flush and restarts the stopwatch.
            if (this.IsConnected && this.stopwatchSendQueueFlush.ElapsedMilliseconds > 4000)
            {
                this.RestartStopwatchSendQueueFlush();
            }

            return base.PopReceivedCommands();
        }

        protected override void ConnectInternal()
        {
            // Only one connect may be in flight or active; a leftover thread reference means the
            // previous cycle was not torn down.
            if (this.processingThread != null)
            {
                throw new Exception("Processing thread is not null");
            }

            this.isConnectionAborted = false;

            var address = DnsHelper.ResolveAddress(this.serverHost);
            // An unresolvable host throws before any peer or thread is created, so the caller
            // sees a failed connect.
            if (address == null)
            {
                this.Logger.Write("Cannot resolve address: " + this.serverHost, LogSeverity.Important);
                throw new SocketException((int)SocketError.HostNotFound);
            }

            try
            {
                this.connectionEstablishedOrFailed.Reset();
                // Maps the client's timeouts onto Lidgren: with one handshake attempt, the resend
                // interval works as the connecting timeout, so a 5 s ConnectingTimeout gives up
                // after one 5 s wait; a 10 s connectionTimeout becomes 10f seconds of silence
                // before the peer drops the link, with pings every second.
                var config = new NetPeerConfiguration(this.applicationName)
                             {
                                 UseMessageRecycling = true,

                                 // Ping internal
                                 PingInterval = 1.0f,

                                 // Connection timeout
                                 ConnectionTimeout = (float)this.connectionTimeout.TotalSeconds,

                                 // Connecting timeout
                                 ResendHandshakeInterval = (float)this.ConnectingTimeout.TotalSeconds,

                                 // Attempts to connect
                                 MaximumHandshakeAttempts = 1
                             };

                this.Logger.Write(
                    $"Socket-client trying to connect to: {address}:{this.serverPort} (UDP){Environment.NewLine}Connecting timeout: {this.ConnectingTimeout.TotalSeconds:0.###}s | Connection timeout: {this.connectionTimeout.TotalSeconds:0.###}s",
                    LogSeverity.Information);

                // setup network client; Lidgren makes its message event on first read and signals it
                // only once made, so it is made here, before a status can arrive, for the
                // processing cycle to wait on
                this.networkClient = new NetPeer(config);
                this.networkClient.MessageReceivedEvent.Reset();

                // Must be reset before Start and Connect; otherwise the signal left by the
                // previous ConnectInternal's finally would end the wait below at once.
                this.connectingAttemptComplete.Reset();
                this.networkClient.Start();

                // connect and wait for response
                var netConnection = this.networkClient.Connect(address.ToString(), this.serverPort);

                // await for connection completion
                this.processingThreadStopEvent?.Set();
                // Any previous cycle's stop event is set first so an old processing thread exits,
                // then a fresh event is created for the thread about to start.
                this.processingThreadStopEvent = new ManualResetEvent(false);

                this.connectionAwaitHandles = new WaitHandle[] { this.connectionEstablishedOrFailed, this.processingThreadStopEvent };

                this.processingThread = new Thread(this.ProcessingCycle)
                                        {
                                            CurrentCulture = CultureInfo.InvariantCulture,
                                            Name = "LidgrenSocketClient processing thread",
                                            Priority = ThreadPriority.AboveNormal,
                                            IsBackground = true
                                        };

                this.processingThread.Start();

                // Blocks the caller for up to ConnectingTimeout until the processing thread sees
                // Connected or OnDisconnecting signals an abort.
                if (!this.connectingAttemptComplete.WaitOne(this.ConnectingTimeout))
                {
                    // timeout - no answer
                    throw new TimeoutException("No server answer received");
                }

                // Checked before the abort flag: if the base no longer reports connecting, the
                // attempt was cancelled, and that is reported instead of an abort.
                if (!this.IsConnecting)
                {
                    throw new OperationCanceledException("Connection cancelled");
                }

                if (this.isConnectionAborted)
                {
                    this.isConnectionAborted = false;
                    throw new SocketException((int)SocketError.ConnectionAborted);
                }

                // The NetConnection returned by Connect is wrapped in a connection without a
                // socket, and its buffer is sized to the default buffer size.
                var connection = new TSocketConnection { LidgrenNetConnection = netConnection };
                connection.InitWithoutSocket(this.defaultBufferSize);
                this.SetConnection(connection);

                this.Logger.Write($"Socket-client connected to: {address}:{this.serverPort} (UDP)", LogSeverity.Information);
            }
            finally
            {
                // Always releases any AwaitConnectedEvent waiter, whether the connect succeeded or
                // failed, so the processing thread never stays blocked on this attempt.
                this.connectionEstablishedOrFailed.Set();

                // Any failure (timeout, cancel, abort or an exception from the peer) leaves
                // IsConnected false, so the thread is stopped and the peer is shut down with a
                // reason that shows whether it was aborted.
                if (!this.IsConnected)
                {
                    this.processingThreadStopEvent?.Set();

                    this.processingThread = null;

                    this.networkClient.Shutdown(this.isConnectionAborted ? "aborted" : "cancelled or timeout");
                    this.networkClient = null;
                }

                // Left signalled after every attempt; the next ConnectInternal resets it before it
                // waits again.
                this.connectingAttemptComplete.Set();
            }
        }

        /// <summary>
        /// Handles both an abort during connecting and the teardown of a live connection: it wakes
        /// the waiting ConnectInternal, opens the connect gate, stops the processing thread and
        /// then asks Lidgren to disconnect and shuts the peer down.
        /// </summary>
        protected override void OnDisconnecting(bool isConnectionDropped)
        {
            if (this.IsConnecting)
            {
                this.Logger.Write(
                    "Stop connecting as disconnect invoked." + (isConnectionDropped ? "Connection dropped." : string.Empty),
                    LogSeverity.Information);
                // The flag must be set before the event is signalled, because ConnectInternal
                // reads it right after its wait returns.
                this.isConnectionAborted = true;
                this.connectingAttemptComplete.Set();
            }

            this.connectionEstablishedOrFailed.Set();
            this.processingThreadStopEvent?.Set();
            this.processingThread = null;

            // The connection is copied to a local variable so the checks and the disconnect below
            // all work on the same instance.
            var tmpConnection = this.Connection;
            if (tmpConnection == null)
            {
                return;
            }

            var lidgrenNetConnection = tmpConnection.LidgrenNetConnection;

            try
            {
                this.Logger.Write(
                    isConnectionDropped ? "-- Connection closed - dropped" : "-- Connection closed - proper disconnection",
                    LogSeverity.Information,
                    tmpConnection);

                // Only a connection that is not already disconnecting or disconnected is told to
                // disconnect, so a drop reported by Lidgren is not disconnected a second time.
                if (lidgrenNetConnection.Status != NetConnectionStatus.Disconnecting && lidgrenNetConnection.Status != NetConnectionStatus.Disconnected)
                {
                    lidgrenNetConnection.Disconnect("disconnect");
                }
            }
            catch (Exception ex)
            {
                this.Logger.WriteException(ex, "Error disconnecting socket");
            }
            finally
            {
                // The peer is shut down, which ends its socket and network thread; clearing it
                // makes the processing thread's ReferenceEquals check fail on its next wake-up,
                // which ends that cycle.
                this.networkClient.Shutdown("disconnect");
                this.networkClient = null;
            }
        }

        protected override void SendInternal(DataPacket dataPacket, bool disposeDatapacket)
        {
            NetOutgoingMessage message;
            var sendResult = this.lidgrenSocketMessageUtility.SendMessage(
                this.Connection,
                dataPacket,
                out message,
                disposeDatapacket);

            // Sent and Queued both count as success; any other result from Lidgren is treated as a
            // broken link and drops the connection.
            if (sendResult == NetSendResult.Sent || sendResult == NetSendResult.Queued)
            {
                return;
            }

            this.Logger.Write($"Message send failed: {sendResult}. Disconnecting.", LogSeverity.Error, this.Connection);
            this.DisconnectInternal(true);
        }

        private void AwaitConnectedEvent()
        {
            // Blocks only while a connect is in progress, until ConnectInternal's finally opens
            // the gate or the cycle's stop event is set; otherwise it returns at once.
            if (this.IsConnecting)
            {
                // await for connection because we're connecting right now
                WaitHandle.WaitAny(this.connectionAwaitHandles);
            }
        }

        private void OnMessageReceived(NetIncomingMessage message)
        {
            var connection = this.Connection;

            DataPacketSize dataPacketSize;
            // Packets whose size fails validation are dropped here without disconnecting; only
            // valid ones are passed on with their parsed size.
            if (!this.lidgrenSocketMessageUtility.GetAndValidateDataPacketSize(message, connection, out dataPacketSize))
            {
                return;
            }

            this.OnDataPacketReceived(connection, message.Data, dataPacketSize);
        }

        /// <summary>
        /// Loop of the background thread: it waits for the stop event or a Lidgren message signal,
        /// then drains every queued message before it waits again. It captures the peer at start
        /// and stops once networkClient points to another peer or to none, so a cycle never serves
        /// a later connection.
        /// </summary>
        private void ProcessingCycle()
        {
            try
            {
                var clientTitle = this.serverHost + ":" + this.serverPort;
                var client = this.networkClient;
                if (client == null)
                {
                    return;
                }

                var handles = new WaitHandle[] { this.processingThreadStopEvent, client.MessageReceivedEvent };

                while (true)
                {
                    // Index 0 in handles is the stop event, so a stop request ends the loop even
                    // when messages are still queued.
                    var resultId = WaitHandle.WaitAny(handles);
                    if (resultId == 0)
                    {
                        // interrupt wait
                        break;
                    }

                    if (!ReferenceEquals(client, this.networkClient))
                    {
                        // another connection was created
                        break;
                    }

                    NetIncomingMessage message;
                    while ((message = client.ReadMessage()) != null)
                    {
                        try
                        {
                            switch (message.MessageType)
                            {
                                case NetIncomingMessageType.DebugMessage:
                                case NetIncomingMessageType.VerboseDebugMessage:
                                case NetIncomingMessageType.WarningMessage:
                                case NetIncomingMessageType.ErrorMessage:
                                    {
                                        var str = message.ReadString();
                                        this.Logger.Write("Socket message: " + str, LogSeverity.Information);
                                        break;
                                    }

                                case NetIncomingMessageType.StatusChanged:
                                    {
                                        // Lidgren writes a StatusChanged message as a status byte
                                        // followed by a reason string, so they must be read in
                                        // this order.
                                        var status = (NetConnectionStatus)message.ReadByte();
                                        var reason = message.ReadString();

                                        if (this.Logger.IsShouldWrite(LogSeverity.Debug))
                                        {
                                            this.Logger.Write($"Socket status changed: {status}; reason: {reason}", LogSeverity.Debug);
                                        }

                                        switch (status)
                                        {
                                            case NetConnectionStatus.Connected:
                                                // On Connected the flush stopwatch starts, and the
                                                // signal releases ConnectInternal, which then builds
                                                // and sets the connection.
                                                this.RestartStopwatchSendQueueFlush();
                                                this.connectingAttemptComplete.Set();
                                                break;

                                            case NetConnectionStatus.Disconnected:
                                                this.Logger.Write(
                                                    $"Socket status changed: {status}; reason: {reason}",
                                                    LogSeverity.Information);

                                                // A Disconnected status that arrives during a
                                                // connect first waits for ConnectInternal to finish,
                                                // so the disconnect does not run while the
                                                // connection is still being set up.
                                                this.AwaitConnectedEvent();
                                                this.DisconnectInternal(true);
                                                break;
                                        }

                                        break;
                                    }

                                case NetIncomingMessageType.Data:
                                    {
                                        // Data can arrive between the Connected status and
                                        // SetConnection; the thread waits for the connect to
                                        // finish and fails the cycle if it still did not connect.
                                        if (!this.IsConnected)
                                        {
                                            // wait until connection completed
                                            this.AwaitConnectedEvent();

                                            if (!this.IsConnected)
                                            {
                                                // connecting failed!
                                                throw new Exception("Can't receive data when not connected");
                                            }
                                        }

                                        this.OnMessageReceived(message);
                                        break;
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while handling a message drops the connection and ends
                            // this thread; the finally still recycles the message.
                            this.Logger.WriteException(
                                ex,
                                "Exception while processing incoming datapacket. Closing connection.");
                            this.DisconnectInternal(true);
                            return;
                        }
                        finally
                        {
                            // Message recycling is enabled in the configuration, so each message
                            // read goes back to Lidgren's pool after handling.
                            client?.Recycle(message);
                        }

                        if (client == null)
                        {
                            this.Logger.Write($"Processing cycle for connection {clientTitle} stopped successfully", LogSeverity.Information);
                            return;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.Logger.WriteException(ex, "Unhandled exception in LidgrenSocketClient processing cycle thread");
            }
            finally
            {
                // Only clears the field if it still points to this thread, so a cycle that exits
                // late cannot clear the reference of a newer connect's thread.
                if (ReferenceEquals(this.processingThread, Thread.CurrentThread))
                {
                    this.processingThread = null;
                }
            }
        }

        private void RestartStopwatchSendQueueFlush()
        {
            // Flushes first and then restarts the timer, so the 4 s interval is counted from this
            // flush; a peer that a disconnect on another thread has just cleared is skipped.
            this.networkClient?.FlushSendQueue();
            this.stopwatchSendQueueFlush.Reset();
            this.stopwatchSendQueueFlush.Start();
        }
    }
}
