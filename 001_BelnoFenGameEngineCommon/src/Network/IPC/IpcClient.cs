/*
 * Connects to a local server over a Windows named pipe whose name is the initial name with a port
 * number appended. ConnectInternal swaps in a fresh pipe client under a lock and connects within
 * the connecting timeout, then starts a chain of async reads in which each callback appends data,
 * parses packets and starts the next read. Writes are fire-and-forget BeginWrite calls whose
 * callback returns the pooled buffer. Disconnect handling disposes the pipe client, and a normal
 * disconnect makes the next connect move on to a new pipe name.
 */
namespace BelnoFen.GameEngine.Common.Network.IPC
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Network;

    public class IpcClient<TConnection> : BaseNetworkClient<TConnection>
        where TConnection : NetworkConnection, new()
    {
        /// <summary>
        /// One read buffer of defaultBufferSize is shared by all reads, so only one BeginRead may
        /// be pending at a time.
        /// </summary>
        private readonly byte[] buffer;

        private readonly string initialPipeName;

        private readonly ushort initialPipePort;

        private string currentPipeName;

        /// <summary>
        /// Starts true and is set again by a proper disconnect; the connect that finds it set moves
        /// on to the next pipe name and clears it, so a retry keeps that name.
        /// </summary>
        private bool isNeedToCreateNewPipeName = true;

        private NamedPipeClientStream pipeClient;

        /// <summary>
        /// Number of pipe names handed out so far, added to initialPipePort to form the next name.
        /// </summary>
        private int pipeConnectingsCount;

        public IpcClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            Func<INetworkCommand, INetworkCommand> priorityCommandExecutionFunc,
            ILogger logger,
            string serverHost,
            ushort serverPort,
            uint bufferSize,
            uint maxDataPacketSize,
            TimeSpan connectionTimeout,
            TimeSpan connectingTimeout,
            string initialPipeName,
            ushort pipePort,
            bool isAllowHighPriorityCommands = true)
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
                isAllowHighPriorityCommands)
        {
            // Throws at construction on any platform that OSHelper does not report as Windows.
            if (!OSHelper.IsWindows)
            {
                throw new Exception("Named pipes available only on Windows");
            }

            this.initialPipeName = initialPipeName;
            this.initialPipePort = pipePort;
            this.buffer = new byte[this.defaultBufferSize];
        }

        public override NetworkProtocol Protocol => NetworkProtocol.IPC;

        public override void FlushSendQueue()
        {
        }

        protected override void ConnectInternal()
        {
            // The lock guards pipeClient against DestroyPipeClient on another thread while the old
            // client is replaced.
            lock (this)
            {
                if (this.pipeClient != null)
                {
                    this.DestroyPipeClient();
                }

                if (this.isNeedToCreateNewPipeName)
                {
                    this.CreateNewPipeName();
                }

                this.pipeClient = new NamedPipeClientStream(
                    ".",
                    this.currentPipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous);
            }

            this.Logger.Write("Named pipe client connecting to " + this.currentPipeName, LogSeverity.Information);
            // The wait is capped at ConnectingTimeout in milliseconds; for example, a 2.5 s
            // timeout gives Connect(2500).
            this.pipeClient.Connect((int)this.ConnectingTimeout.TotalMilliseconds);

            if (!this.pipeClient.IsConnected)
            {
                this.DestroyPipeClient();
                return;
            }

            var connection = new TConnection();
            connection.InitWithoutSocket(this.defaultBufferSize);

            // The connection must be set before BeginRead, because BeginRead returns without
            // reading while Connection is null.
            this.SetConnection(connection);
            this.BeginRead();

            this.Logger.Write("Named pipe client connected to " + this.currentPipeName, LogSeverity.Information);
        }

        protected override void OnDisconnecting(bool isConnectionDropped)
        {
            this.DestroyPipeClient();

            if (!isConnectionDropped)
            {
                // Only a proper disconnect asks for a new pipe name; after a drop the next connect
                // keeps the same name.
                this.isNeedToCreateNewPipeName = true;
            }
        }

        protected override void SendInternal(DataPacket dataPacket, bool disposeDatapacket)
        {
            // combine all of data packets into a single one
            var byteArraySegment = dataPacket.ToBytes(this.Connection.CryptoProvider, this.Connection.CompressionProvider);

            try
            {
                this.pipeClient.BeginWrite(
                    byteArraySegment.Data,
                    0,
                    byteArraySegment.Length,
                    this.PipeClientWriteCallback,
                    byteArraySegment);
            }
            catch
            {
                // ignore write exception - disconnect
                this.DisconnectInternal(true);

                // return byte array segment back to buffer
                Global.BufferManager.ReturnBuffer(ref byteArraySegment);
            }
        }

        private void BeginRead()
        {
            // Ends the read chain once the pipe has been destroyed, has lost its connection, or
            // the connection has been cleared.
            if (this.pipeClient == null || !this.pipeClient.IsConnected || this.Connection == null)
            {
                return;
            }

            try
            {
                this.pipeClient.BeginRead(this.buffer, 0, this.buffer.Length, this.PipeClientReadCallback, null);
            }
            catch
            {
                // ignore read exception - disconnect
                this.DisconnectInternal(true);
            }
        }

        /// <summary>
        /// Derives the name from the port: with initialPipePort 5000, the first call sets
        /// ServerPort to 5000 and the name to the initial name plus "5000", and the next call uses
        /// 5001. The cast to ushort wraps, so 65535 plus 1 gives 0.
        /// </summary>
        private void CreateNewPipeName()
        {
            this.ServerPort = (ushort)(this.initialPipePort + this.pipeConnectingsCount);
            this.currentPipeName = this.initialPipeName + this.ServerPort;
            this.pipeConnectingsCount++;
            this.isNeedToCreateNewPipeName = false;
        }

        private void DestroyPipeClient()
        {
            lock (this)
            {
                // The field is cleared before Dispose, so the callbacks, which check for null, see
                // the pipe as gone and stop.
                var tmp = this.pipeClient;
                if (tmp == null)
                {
                    return;
                }

                this.pipeClient = null;
                tmp.Dispose();
            }
        }

        private void PipeClientReadCallback(IAsyncResult ar)
        {
            // A null pipe means it was destroyed while the read was pending, so the callback ends
            // the chain without calling EndRead.
            if (this.pipeClient == null)
            {
                return;
            }

            if (!this.pipeClient.IsConnected)
            {
                this.DisconnectInternal(true);
                return;
            }

            int readBytesCount;
            try
            {
                readBytesCount = this.pipeClient.EndRead(ar);
            }
            catch
            {
                // ignore read exception - disconnect
                this.DisconnectInternal(true);
                return;
            }

            // A positive count appends the bytes after any leftover partial data and parses them;
            // a true result from ProcessReceive or an exception disconnects with false.
            if (readBytesCount > 0)
            {
                this.Connection.MemoryStream.Seek(0, SeekOrigin.End);
                this.Connection.MemoryStream.Write(this.buffer, 0, readBytesCount);
                try
                {
                    // process the incoming commands
                    if (NetworkReadUtility.ProcessReceive(this, this.Connection))
                    {
                        // disconnect due to error in processing messages
                        this.DisconnectInternal(false);
                        return;
                    }
                }
                catch
                {
                    this.DisconnectInternal(false);
                    return;
                }
            }
            else if (readBytesCount <= 0)
            {
                // disconnect
                this.DisconnectInternal(true);
                return;
            }

            // continue reading
            this.BeginRead();
        }

        private void PipeClientWriteCallback(IAsyncResult ar)
        {
            // release byte array segment buffer
            var byteArraySegment = (ByteArraySegment)ar.AsyncState;
            // The buffer is returned first, so it is released even when the pipe has been
            // destroyed or disconnected.
            Global.BufferManager.ReturnBuffer(ref byteArraySegment);

            if (this.pipeClient == null)
            {
                return;
            }

            if (!this.pipeClient.IsConnected)
            {
                this.DisconnectInternal(true);
                return;
            }

            // otherwise continue writing
            try
            {
                this.pipeClient.EndWrite(ar);
            }
            catch
            {
                // ignore write exception - disconnect
                this.DisconnectInternal(true);
            }
        }
    }
}
