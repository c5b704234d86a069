/*
 * Keeps one connection to the master server. ConnectAsync starts a background thread that runs
 * ConnectSync, which builds a fresh network client for each attempt and alternates TCP and UDP
 * until one connects or Disconnect clears the thread reference. Once connected, the caller polls
 * PopReceivedCommands, which detects drops, flushes queued commands and strips out the service
 * commands. SetupEncryption puts RSA on the connection, sends a new AES key and then switches to
 * AES, and Ready marks the link usable. Send holds ordinary commands in sendQueue until Ready, so
 * callers may send right after connecting. IsConnected, IsReady and connectionThread are shared
 * between the caller's thread and the connection thread.
 */
namespace BelnoFen.GameEngine.Common.MasterserverClient
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using Commands;
    using Commands.Implementation;
    using Commands.Implementation.Master;
    using Cryptography;
    using Logging;
    using Network;
    using Network.RUDP;
    using Network.TCP;

    /// <summary>
    ///     MasterServerClient
    /// </summary>
    public class MasterServerClient : IDisposable
    {
        /// <summary>
        /// A five-second TimeSpan, passed as the last timeout argument to both client constructors.
        /// </summary>
        private static readonly TimeSpan connectingTimeoutSeconds = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A thirty-second TimeSpan, passed just before connectingTimeoutSeconds in both client
        /// constructors; the two must stay in that order.
        /// </summary>
        private static readonly TimeSpan connectionTimeoutSeconds = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One shared zero-length result, so polling with nothing to hand out creates no new array.
        /// </summary>
        private static readonly INetworkCommand[] EmptyResult = new INetworkCommand[0];

        private readonly string applicationName;

        /// <summary>
        /// Kept so that every client built for a new attempt turns packets into commands the same
        /// way.
        /// </summary>
        private readonly Func<DataPacket, INetworkCommand> commandBinder;

        private readonly ILogger logger;

        /// <summary>
        /// Failure count at which FailedToConnect starts being raised; attempts continue past it.
        /// </summary>
        private readonly int maxConnectionFailsCount;

        /// <summary>
        /// Counts the failed attempts of the current ConnectSync run and is reset to 0 at its
        /// start; its parity picks the protocol.
        /// </summary>
        private int connectionFailsCount;

        /// <summary>
        /// ConnectSync loops only while the current thread is this one, so setting the field to
        /// null stops the loop after the current attempt.
        /// </summary>
        private Thread connectionThread;

        /// <summary>
        /// CreateNetworkClient replaces this on every attempt, so it always refers to the latest
        /// client.
        /// </summary>
        private BaseNetworkClient<LidgrenSocketConnection> networkClient;

        /// <summary>
        /// Holds commands sent before Ready; ProcessSendQueue sends them in order once IsReady is
        /// true.
        /// </summary>
        private readonly IList<INetworkCommand> sendQueue = new List<INetworkCommand>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="MasterServerClient" /> class.
        /// </summary>
        /// <param name="commandBinder">The command binder.</param>
        public MasterServerClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            ILogger logger,
            string applicationName,
            int maxConnectionFailsCount)
        {
            // Every message from this client carries the prefix; by default the wrapper does not
            // dispose the given logger.
            this.logger = new AppendingLoggerWrapper(logger, "MasterServerClient: ");
            this.commandBinder = commandBinder;
            this.applicationName = applicationName;
            this.maxConnectionFailsCount = maxConnectionFailsCount;

            // A UDP client is built up front so that the IsConnecting checks work before the first
            // connect.
            this.CreateNetworkClient(this.commandBinder, this.applicationName, false);
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is connected.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether this instance is connecting.
        /// </summary>
        public bool IsConnecting => this.networkClient.IsConnecting || this.connectionThread != null;

        /// <summary>
        /// Chooses the protocol for even-numbered attempts; the other protocol is tried on
        /// odd-numbered attempts.
        /// </summary>
        public bool IsPreferTCP { get; set; }

        /// <summary>
        /// Set when the server's Ready command is processed, and cleared on disconnect and at the
        /// start of ConnectSync; until it is set, Send queues commands.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// Read by every client built for a new attempt, so a change applies from the next connect.
        /// </summary>
        public string ServerHost { get; set; } = Constants.MasterServerHost;

        public ushort ServerPort { get; set; } = Constants.MasterServerPort;

        /// <summary>
        /// Raised on the connecting thread after a successful connect, with null event args.
        /// </summary>
        public event EventHandler Connected;

        public event EventHandler Connecting;

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Raised for every failed attempt once the count reaches maxConnectionFailsCount, not just
        /// once.
        /// </summary>
        public event EventHandler FailedToConnect;

        /// <summary>
        /// Raised from PopReceivedCommands on the polling thread, after the queue has been flushed.
        /// </summary>
        public event Action Ready;

        /// <summary>
        ///     Connects to master server. The method is async and will not block the calling thread
        /// </summary>
        public bool ConnectAsync()
        {
            // Only this case returns false; the already-connecting case and a fresh start both
            // return true, so true means a connection is or will be in progress.
            if (this.networkClient.IsConnected)
            {
                this.logger.Write("Already connected", LogSeverity.Debug);
                return false;
            }

            // IsConnecting also counts a live connection thread, so a call during the one-second
            // pause between attempts does not start a second thread.
            if (this.IsConnecting)
            {
                this.logger.Write("Connecting already initialized", LogSeverity.Debug);
                return true;
            }

            this.logger.Write(
                string.Format(
                    "Trying async connect to Master Server {0}:{1}",
                    this.ServerHost,
                    this.ServerPort),
                LogSeverity.Debug);
            // The invariant culture keeps formatted log text the same on every machine, and as a
            // background thread it won't keep the process alive.
            this.connectionThread = new Thread(this.ConnectSync)
            {
                CurrentCulture = CultureInfo.InvariantCulture,
                Name = "MasterserverClient connection thread",
                IsBackground = true
            };

            this.connectionThread.Start();
            return true;
        }

        /// <summary>
        ///     Connects to master server. The method is sync and will block the calling thread
        /// </summary>
        public void ConnectSync()
        {
            // When this is called directly instead of through ConnectAsync, connectionThread is
            // null, so the loop condition fails and only one attempt is made.
            if (this.networkClient.IsConnected)
            {
                this.logger.Write("Already connected", LogSeverity.Debug);
                return;
            }

            if (this.networkClient.IsConnecting)
            {
                this.logger.Write("Already connecting", LogSeverity.Debug);
                return;
            }

            // Resetting the counter makes each run start with the preferred protocol.
            this.connectionFailsCount = 0;
            this.IsConnected = false;
            this.IsReady = false;

            this.OnConnecting();

            try
            {
                do
                {
                    // alternate between the preferred and the other protocol on each fail
                    string protocolString;
                    // Example with IsPreferTCP true: attempts 0, 2 and 4 use TCP, and attempts 1,
                    // 3 and 5 use UDP.
                    if (this.connectionFailsCount % 2 == 0)
                    {
                        protocolString = this.IsPreferTCP ? "TCP" : "UDP";
                    }
                    else
                    {
                        protocolString = this.IsPreferTCP ? "UDP" : "TCP";
                    }

                    // A new client is built for each attempt because the protocol can change, and
                    // the binding-error handler is subscribed on it.
                    this.CreateNetworkClient(
                        this.commandBinder,
                        this.applicationName,
                        protocolString == "TCP");

                    try
                    {
                        this.logger.Write(
                            string.Format(
                                "Trying connect to Master Server {0} {1}",
                                this.networkClient.ServerHostAndPort,
                                protocolString),
                            LogSeverity.Debug);
                        // A failed attempt shows up as an exception; after a success, the loop
                        // condition sees IsConnected on this new client.
                        this.networkClient.Connect();
                    }
                    catch (Exception ex)
                    {
                        var socketException = ex as SocketException;
                        // A refused connection gets its own message without the exception text;
                        // every failure is logged at Log severity and counted the same way.
                        if (socketException != null && socketException.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            this.logger.Write(
                                string.Format(
                                    "Unable to connect to Master Server {0} {1}: connection refused by remote host",
                                    this.networkClient.ServerHostAndPort,
                                    protocolString),
                                LogSeverity.Log);
                        }
                        else
                        {
                            this.logger.Write(
                                string.Format(
                                    "Unable to connect to Master Server {0} {1}: {2}",
                                    this.networkClient.ServerHostAndPort,
                                    protocolString,
                                    ex.Message),
                                LogSeverity.Log);
                        }

                        this.connectionFailsCount++;
                        // With a maximum of 3, FailedToConnect fires after the third failure, the
                        // fourth and each later one, while the loop keeps trying.
                        if (this.connectionFailsCount >= this.maxConnectionFailsCount)
                        {
                            this.OnFailToConnect();
                        }

                        // Waits one second before the next attempt so a server that is down isn't
                        // retried in a tight loop; the wait also follows the failure event.
                        Thread.Sleep(1000);
                    }
                }
                while (!this.networkClient.IsConnected && Thread.CurrentThread == this.connectionThread);
            }
            finally
            {
                // this thread work is done
                if (Thread.CurrentThread == this.connectionThread)
                {
                    // Only the owning thread clears the slot, so a newer thread stored by
                    // Disconnect and a later ConnectAsync keeps its reference.
                    this.connectionThread = null;
                }
            }

            // Also reached when the loop ended because Disconnect cleared connectionThread;
            // Connected is raised only if the last client really connected.
            if (this.networkClient.IsConnected)
            {
                this.logger.Write(
                    string.Format(
                        "Connection to Master Server {0} established successfully",
                        this.networkClient.ServerHostAndPort),
                    LogSeverity.Log);
                this.OnConnected();
            }
        }

        /// <summary>
        ///     Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // Nothing to do when the client is neither connected nor connecting.
            if (!this.IsConnected && !this.IsConnecting)
            {
                return;
            }

            // Clearing the thread reference ends the ConnectSync loop after its current attempt or
            // pause.
            this.connectionThread = null;
            // IsConnected is not reset here; only ConnectSync and PopReceivedCommands set it to
            // false.
            if (this.networkClient.IsConnected || this.networkClient.IsConnecting)
            {
                this.networkClient.Disconnect();
                this.logger.Write("Connection with Master Server closed successfully", LogSeverity.Log);
            }
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        ///     resources.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
        }

        /// <summary>
        ///     Pops the new commands from the queue and returns it. If there is no new commands - returns empty array.
        /// </summary>
        /// <returns>Array of the new network commands or empty array.</returns>
        public INetworkCommand[] PopReceivedCommands()
        {
            // Drops are detected during the poll, so Disconnected is raised on the polling thread
            // and IsConnected changes only when polled.
            if (this.networkClient.WasDisconnected)
            {
                this.IsConnected = false;
                this.OnDisconnected(this.networkClient.WasConnectionDropped);
            }

            if (!this.networkClient.IsConnected)
            {
                return EmptyResult;
            }

            // Queued commands go out before the new batch is read; if the batch holds Ready,
            // SetReady flushes again within the same call.
            this.ProcessSendQueue();

            var receivedCommands = this.networkClient.PopReceivedCommands();
            foreach (var networkCommand in receivedCommands)
            {
                this.logger.Write("Received " + networkCommand);
            }

            // Service commands are taken out of the array; false means the client restarted after
            // an encryption failure, and the rest of the batch is dropped.
            if (!this.ProcessReceivedServiceCommands(ref receivedCommands))
            {
                return EmptyResult;
            }

            return receivedCommands;
        }

        /// <summary>
        ///     Sends the specified command to the server.
        /// </summary>
        /// <param name="command">The command.</param>
        public void Send(BaseCommand<CommandNameMaster> command)
        {
            try
            {
                // The encryption reply has to go out during the handshake, before Ready, so it
                // bypasses the queue; when not connected it is discarded, not queued. The network
                // client is asked, as the poll that handles the request may run before the
                // connecting thread has set IsConnected.
                if (command.CommandName == CommandNameMaster.SetupEncryptionResult)
                {
                    // don't enqueue encryption request
                    if (this.networkClient.IsConnected)
                    {
                        using (var dataPacket = new DataPacket(command))
                        {
                            this.logger.Write("Sending " + command);
                            this.networkClient.Send(dataPacket);
                        }
                    }
                    else
                    {
                        this.logger.Write(
                            "Trying send setup encryption command to not connected Master Server. Command will be discarded: "
                            + command);
                    }

                    return;
                }

                // Before Ready, every other command waits in sendQueue.
                if (!this.IsReady)
                {
                    this.logger.Write(
                        "Trying send command " + command
                        + " to Master Server when the connection is not ready yet. Command will be stored in the send queue for later sending");
                    this.sendQueue.Add(command);
                    return;
                }

                using (var dataPacket = new DataPacket(command))
                {
                    this.logger.Write("Sending " + command);
                    this.networkClient.Send(dataPacket);
                }
            }
            catch (Exception ex)
            {
                // Send never throws to the caller; a failed command is logged with its numeric and
                // named command id and is not retried.
                this.logger.WriteException(
                    ex,
                    string.Format("Error sending message {0}-{1}", (ushort)command.CommandName, command.CommandName));
            }
        }

        /// <summary>
        ///     Call when disconnected from server.
        /// </summary>
        protected virtual void OnDisconnected(bool wasConnectionDropped)
        {
            // Clearing IsReady makes later Sends queue again until the next Ready.
            this.IsReady = false;
            this.Disconnected?.Invoke(
                this,
                new DisconnectedEventArgs(wasConnectionDropped));
        }

        /// <summary>
        ///     Call when failed to connect to server.
        /// </summary>
        protected virtual void OnFailToConnect()
        {
            this.FailedToConnect?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns a new array without the element at index, leaving the passed array unchanged;
        /// each call copies the whole array.
        /// </summary>
        private static INetworkCommand[] RemoveCommandAt(INetworkCommand[] receivedCommands, int index)
        {
            var list = receivedCommands.ToList();
            list.RemoveAt(index);
            return list.ToArray();
        }

        /// <summary>
        ///     Creates the network client.
        /// </summary>
        private void CreateNetworkClient(
            Func<DataPacket, INetworkCommand> commandBinder,
            string applicationName,
            bool isTCP)
        {
            // 65535, widened to uint.
            var maximumPacketsPerSecond = (uint)ushort.MaxValue;

            if (isTCP)
            {
                // The TCP client takes no application name, unlike the UDP client below.
                this.networkClient = new TcpSocketClient<LidgrenSocketConnection>(
                    commandBinder,
                    priorityCommand =>
                        {
                            // The master link has no priority commands, so this callback throws if
                            // it is ever invoked.
                            throw new Exception("No priority commands here! ");
                        },
                    this.logger,
                    this.ServerHost,
                    this.ServerPort,
                    maximumPacketsPerSecond,
                    Constants.MasterServerMaxDataPacketSize,
                    connectionTimeoutSeconds,
                    connectingTimeoutSeconds);
            }
            else
            {
                this.networkClient = new LidgrenSocketClient<LidgrenSocketConnection>(
                    commandBinder,
                    priorityCommand =>
                        {
                            throw new Exception("No priority commands here! ");
                        },
                    this.logger,
                    this.ServerHost,
                    this.ServerPort,
                    maximumPacketsPerSecond,
                    Constants.MasterServerMaxDataPacketSize,
                    connectionTimeoutSeconds,
                    connectingTimeoutSeconds,
                    applicationName);
            }

            // Subscribed on every new client, so binding errors trigger a restart whichever
            // protocol is in use.
            this.networkClient.OnCommandBindingError += this.NetworkClientOnCommandBindingError;
        }

        /// <summary>
        ///     Handles this.networkClient.OnCommandBindingError event.
        /// </summary>
        private void NetworkClientOnCommandBindingError()
        {
            this.logger.Write("Failed to parse command from datapacket. Restarting...", LogSeverity.Debug);
            // Disconnect clears connectionThread first, so the IsConnecting check in ConnectAsync
            // doesn't see the old attempt.
            this.Disconnect();
            this.ConnectAsync();
        }

        /// <summary>
        ///     Call when successfully connected to server.
        /// </summary>
        private void OnConnected()
        {
            this.IsConnected = true;

            // Connected and Connecting pass null instead of EventArgs.Empty, so handlers must not
            // rely on the args.
            this.Connected?.Invoke(this, null);
        }

        /// <summary>
        ///     Call when trying to connect to server.
        /// </summary>
        private void OnConnecting()
        {
            this.Connecting?.Invoke(this, null);
        }

        /// <summary>
        ///     Call when client is ready.
        /// </summary>
        private void OnReady()
        {
            this.Ready?.Invoke();
        }

        /// <summary>
        ///     Processes service commands. Returns false if client was restarted and we need to return empty result.
        /// </summary>
        private bool ProcessReceivedServiceCommands(ref INetworkCommand[] receivedCommands)
        {
            // Length is read again on each pass because a removal replaces the array with a
            // shorter one.
            for (var index = 0; index < receivedCommands.Length; index++)
            {
                // Commands of other types are left in place for the caller.
                var cmd = receivedCommands[index] as BaseCommand<CommandNameMaster>;
                if (cmd == null)
                {
                    continue;
                }

                switch (cmd.CommandName)
                {
                    case CommandNameMaster.SetupEncryption:
                        try
                        {
                            // Performs the whole key exchange inline; any exception here restarts
                            // the connection.
                            this.SetupEncryption((CommandMasterSetupEncryption)cmd);
                        }
                        catch (Exception ex)
                        {
                            // Logs to the global logger, so this message has no MasterServerClient
                            // prefix.
                            Global.Logger.WriteException(ex, "Error connecting with master server, will try again now...");
                            this.Disconnect();
                            this.ConnectAsync();
                            // Returning false makes PopReceivedCommands return an empty array for
                            // this batch.
                            return false;
                        }

                        receivedCommands = RemoveCommandAt(receivedCommands, index);
                        // Steps back so the element that moved into this slot is checked: [A,
                        // SetupEncryption, B] becomes [A, B], index 1 is visited again and finds
                        // B.
                        index--;
                        break;
                    case CommandNameMaster.Ready:
                        receivedCommands = RemoveCommandAt(receivedCommands, index);
                        index--;
                        // The Ready command is removed before SetReady runs, so it never reaches
                        // the caller.
                        this.SetReady();
                        break;
                }
            }

            return true;
        }

        /// <summary>
        ///     Processes the send queue.
        /// </summary>
        private void ProcessSendQueue()
        {
            // Runs on every poll, so it must do nothing until Ready.
            if (!this.IsReady)
            {
                return;
            }

            if (this.sendQueue.Count == 0)
            {
                return;
            }

            foreach (var command in this.sendQueue)
            {
                using (var dataPacket = new DataPacket(command))
                {
                    this.logger.Write("Sending queued " + command);
                    this.networkClient.Send(dataPacket);
                }
            }

            // Cleared after the loop because a List cannot be changed while it is being
            // enumerated.
            this.sendQueue.Clear();
        }

        /// <summary>
        ///     Sets client to ready state.
        /// </summary>
        private void SetReady()
        {
            // Must be set before the flush, because ProcessSendQueue returns early while IsReady
            // is false.
            this.IsReady = true;

            this.logger.Write("MasterServer client ready to work");
            this.ProcessSendQueue();

            // Handlers run after the queued commands went out, so commands they send go straight
            // to the server.
            this.OnReady();
        }

        /// <summary>
        ///     Handles setup encryption request from server and switches network protocol to AES.
        /// </summary>
        private void SetupEncryption(CommandMasterSetupEncryption command)
        {
            // generate master<->client key
            AESCryptoProvider.GenerateCryptoKeys(out var key, out var iv);

            // The receive side parses under the same lock, so the server's answer to the key is
            // read only once AES is on the connection.
            var connection = command.DataPacket.NetworkConnection;
            lock (connection)
            {
                // setup RSA encoding for server key request
                connection.CryptoProvider = new RSACryptoProvider(null, command.PublicKeyServer);

                // send client key to the server
                this.Send(new CommandSetupEncryptionResult(key, iv));

                // switch to AES encryption
                connection.CryptoProvider = new AESCryptoProvider(key, iv);
            }

            this.logger.Write("MasterserverClient: Encryption switched to AES", LogSeverity.Debug);
        }
    }
}
