/*
 * Implements the client side of a connection to one server: connecting, disconnecting, decoding
 * received packets into commands and sending packets. Received packets arrive through
 * OnDataPacketReceived and are parsed and bound to commands. Each command either runs at once
 * through the priority function, whose reply is sent back, or queues in lastReceivedCommands until
 * PopReceivedCommands drains it. Subclasses provide the transport through ConnectInternal,
 * SendInternal, FlushSendQueue and OnDisconnecting, and SetConnection is the only place that marks
 * the client connected. The Was* properties are one-shot flags that report a connect, disconnect
 * or drop once and then reset.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Logging;

    public abstract class BaseNetworkClient<TNetworkConnection> : INetworkPeer<TNetworkConnection>, IDisposable
        where TNetworkConnection : NetworkConnection, new()
    {
        protected readonly Func<DataPacket, INetworkCommand> commandBinder;

        protected readonly TimeSpan connectionTimeout;

        protected readonly uint defaultBufferSize;

        protected readonly Func<INetworkCommand, INetworkCommand> priorityCommandExecutionFunc;

        /// <summary>
        /// Filled by OnDataPacketReceived and drained by PopReceivedCommands; every access locks
        /// the list itself.
        /// </summary>
        protected readonly IList<INetworkCommand> lastReceivedCommands = new List<INetworkCommand>();

        // ReSharper disable once StaticMemberInGenericType
        private static readonly INetworkCommand[] NoCommands = new INetworkCommand[0];

        /// <summary>
        /// When false, high-priority commands are queued like any other instead of running inside
        /// OnDataPacketReceived.
        /// </summary>
        private readonly bool isAllowHighPriorityCommands;

        protected string serverHost;

        protected ushort serverPort;

        private bool isConnected;

        private bool isConnecting;

        private bool wasConnected;

        private bool wasConnectionDropped;

        private bool wasDisconnected;

        protected BaseNetworkClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            Func<INetworkCommand, INetworkCommand> priorityCommandExecutionFunc,
            ILogger logger,
            string serverHost,
            ushort serverPort,
            uint bufferSize,
            uint maxDataPacketSize,
            TimeSpan connectionTimeout,
            TimeSpan connectingTimeout,
            bool isAllowHighPriorityCommands = true)
        {
            // The log prefix comes from the abstract Protocol property, whose subclass override
            // runs before the subclass constructor.
            this.Logger = new AppendingLoggerWrapper(logger, $"{this.Protocol}Client: ");
            this.serverPort = serverPort;
            this.serverHost = serverHost;
            this.defaultBufferSize = bufferSize;
            this.MaxDataPacketSize = maxDataPacketSize;
            this.connectionTimeout = connectionTimeout;
            this.ConnectingTimeout = connectingTimeout;
            this.isAllowHighPriorityCommands = isAllowHighPriorityCommands;
            this.commandBinder = commandBinder;
            this.priorityCommandExecutionFunc = priorityCommandExecutionFunc;

            this.wasConnected = this.wasDisconnected = this.isConnected = this.isConnecting = false;
        }

        public event Action OnCommandBindingError;

        public TimeSpan ConnectingTimeout { get; set; }

        public TNetworkConnection Connection { get; private set; }

        public bool IsConnected => this.isConnected;

        public bool IsConnecting => this.isConnecting;

        public ILogger Logger { get; }

        public uint MaxDataPacketSize { get; }

        public abstract NetworkProtocol Protocol { get; }

        public string ServerHost
        {
            get
            {
                return this.serverHost;
            }

            set
            {
                // Changes are refused while connected but allowed while a connection attempt is
                // still in progress.
                if (this.IsConnected)
                {
                    throw new Exception("Already connected");
                }

                this.serverHost = value;
            }
        }

        public string ServerHostAndPort => $"{this.serverHost}:{this.serverPort}";

        public ushort ServerPort
        {
            get
            {
                return this.serverPort;
            }

            set
            {
                if (this.IsConnected)
                {
                    throw new Exception("Already connected");
                }

                this.serverPort = value;
            }
        }

        public bool WasConnected
        {
            get
            {
                // Reading returns the flag and clears it, so each event is reported to the first
                // read only.
                var result = this.wasConnected;
                this.wasConnected = false;
                return result;
            }
        }

        public bool WasConnectionDropped
        {
            get
            {
                var result = this.wasConnectionDropped;
                this.wasConnectionDropped = false;
                return result;
            }
        }

        public bool WasDisconnected
        {
            get
            {
                var result = this.wasDisconnected;
                this.wasDisconnected = false;
                return result;
            }
        }

        /// <summary>
        /// The connection argument is ignored: the client has only one connection, and closing it
        /// counts as a deliberate disconnect, not a drop.
        /// </summary>
        public void CloseConnection(TNetworkConnection connection)
        {
            this.Disconnect();
        }

        public void Connect()
        {
            if (this.isConnected)
            {
                throw new Exception("Network client is already connected to " + this.ServerHostAndPort);
            }

            if (this.isConnecting)
            {
                throw new Exception("Network client is already connecting to " + this.ServerHostAndPort);
            }

            // The event flags are cleared so nothing from an earlier session is reported after
            // this connect.
            this.wasConnectionDropped = false;
            this.wasConnected = false;
            this.wasDisconnected = false;

            try
            {
                // isConnecting is true only while ConnectInternal runs; the finally clears it
                // whether the attempt succeeds or throws.
                this.isConnecting = true;
                this.ConnectInternal();
            }
            finally
            {
                this.isConnecting = false;
            }
        }

        public abstract void FlushSendQueue();

        public void Disconnect()
        {
            this.DisconnectInternal(false);
        }

        public virtual void Dispose()
        {
        }

        public void OnDataPacketReceived(TNetworkConnection connection, byte[] dataPacketData, DataPacketSize dataPacketSize)
        {
            DataPacket dataPacket;
            try
            {
                // The receive loop always leaves the packet at the start of the buffer; the
                // segment is built from that buffer and the total length including the header.
                // Locked so a crypto switch in progress on this connection is never seen halfway.
                lock (connection)
                {
                    dataPacket = DataPacket.Parse(
                        dataPacketSize,
                        new ByteArraySegment(dataPacketData, (int)dataPacketSize.SizeWithLengthHeader),
                        connection.CryptoProvider,
                        connection.CompressionProvider);
                }
            }
            catch (Exception ex)
            {
                this.Logger.WriteException(
                    ex,
                    $"Error parsing Data Packet ({dataPacketSize}, {connection.CryptoProvider.Name})",
                    connection);
                // A packet that cannot be parsed ends the connection as a drop, so
                // WasConnectionDropped reports true if the client was connected.
                this.DisconnectInternal(true);
                return;
            }

            // Every later path, including the early returns, reaches the finally that disposes the
            // packet.
            try
            {
                var dataPacketHeader = dataPacket.Header;
                dataPacket.NetworkConnection = connection;

                // The log line is built only when debug messages would be written, which avoids
                // the formatting cost otherwise.
                if (this.Logger.MinSeverityToLog <= LogSeverity.Debug)
                {
                    this.Logger.Write(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            ">> Received command {0}_{1} (ID={2}, size {3} bytes, {4})",
                            ((ushort)dataPacketHeader.CommandId).ToString(CultureInfo.InvariantCulture),
                            dataPacketHeader.CommandId,
                            dataPacketHeader.ID,
                            dataPacket.Size,
                            connection.CryptoProvider.Name),
                        LogSeverity.Debug,
                        connection);
                }

                var networkCommand = this.commandBinder(dataPacket);
                // A null from the binder marks an unknown command: the event fires and the packet
                // is dropped without disconnecting.
                if (networkCommand == null)
                {
                    this.OnCommandBindingError?.Invoke();

                    // unknown command
                    return;
                }

                if (networkCommand.IsHighPriority && this.isAllowHighPriorityCommands)
                {
                    // The priority function runs inside this call, before the receive loop handles
                    // any later packet, and a non-null result is sent straight back as a new
                    // packet.
                    var responseCommand = this.priorityCommandExecutionFunc(networkCommand);
                    if (responseCommand != null)
                    {
                        using (var newPacket = new DataPacket(responseCommand))
                        {
                            this.Send(newPacket);
                        }
                    }

                    return;
                }

                lock (this.lastReceivedCommands)
                {
                    this.lastReceivedCommands.Add(networkCommand);
                }
            }
            finally
            {
                dataPacket.Dispose();
            }
        }

        public virtual INetworkCommand[] PopReceivedCommands()
        {
            lock (this.lastReceivedCommands)
            {
                // Returns the queued commands in arrival order and empties the queue under the
                // same lock, so no command is returned twice or lost between the copy and the
                // clear.
                if (this.lastReceivedCommands.Count <= 0)
                {
                    return NoCommands;
                }

                var result = this.lastReceivedCommands.ToArray();
                this.lastReceivedCommands.Clear();
                return result;
            }
        }

        /// <summary>
        ///     Sends the specified DataPacket. The data packet is disposed afted the sending.
        /// </summary>
        /// <param name="dataPacket">The DataPacket that should be sent.</param>
        public void Send(DataPacket dataPacket)
        {
            // Sending while not connected discards the packet silently; it is still disposed, so
            // Send always takes ownership of the packet.
            if (!this.IsConnected)
            {
                dataPacket.Dispose();
                return;
            }

            var connection = this.Connection;
            dataPacket.NetworkConnection = connection;
            if (this.Logger.MinSeverityToLog <= LogSeverity.Debug)
            {
                var header = dataPacket.Header;
                this.Logger.Write(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "<< Sending command: {0}_{1} (ID={2}) | {3} bytes ({4})",
                        (ushort)header.CommandId,
                        header.CommandId,
                        header.ID,
                        dataPacket.Size,
                        connection.CryptoProvider.Name),
                    LogSeverity.Debug,
                    connection);
            }

            this.SendInternal(dataPacket, true);
            dataPacket.Dispose();
        }

        protected void DisconnectInternal(bool isConnectionDropped)
        {
            // Locking the client keeps two disconnects from tearing down the same connection.
            lock (this)
            {
                // Already disconnected, so repeated calls do nothing.
                if (!this.IsConnected && !this.IsConnecting)
                {
                    return;
                }

                var connection = this.Connection;
                if (connection != null)
                {
                    // Pending sends are flushed before OnDisconnecting runs and before the
                    // connection is disposed.
                    this.FlushSendQueue();
                }

                try
                {
                    this.OnDisconnecting(isConnectionDropped);
                }
                finally
                {
                    connection?.Dispose();
                    this.Connection = default(TNetworkConnection);

                    // Flags are raised only if the client was fully connected; a disconnect during
                    // a connection attempt reports nothing.
                    if (this.isConnected)
                    {
                        this.isConnected = false;
                        this.wasDisconnected = true;
                        this.wasConnectionDropped = isConnectionDropped;
                    }

                    // Commands from the closed connection are discarded so the next session never
                    // pops them.
                    lock (this.lastReceivedCommands)
                    {
                        if (this.lastReceivedCommands.Count > 0)
                        {
                            this.lastReceivedCommands.Clear();
                        }
                    }
                }
            }
        }

        protected void SetConnection(TNetworkConnection connection)
        {
            // A second SetConnection without a disconnect in between throws; DisconnectInternal
            // resets Connection so the next one is allowed.
            if (this.Connection != null)
            {
                throw new Exception("Connection already assigned");
            }

            if (connection == null)
            {
                throw new ArgumentException("Connection must be not null", nameof(connection));
            }

            this.Connection = connection;
            // This is the only place that sets isConnected, and it also raises WasConnected for
            // the next read.
            this.isConnected = this.wasConnected = true;
        }

        protected abstract void ConnectInternal();

        protected abstract void OnDisconnecting(bool isConnectionDropped);

        protected abstract void SendInternal(DataPacket dataPacket, bool disposeDatapacket);
    }
}
