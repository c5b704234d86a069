/*
 * A plain stand-in for the game's master server: it listens for TCP on 127.0.0.1 and speaks what
 * the library's MasterServerClient speaks, through the library's DataPacket, command classes and
 * crypto. Each connection gets a fresh RSA key in SetupEncryption, switches to the AES key the
 * client sends back, then gets Ready. Public servers are kept in memory for all connections, user
 * stats for the connection that set them. It holds no accounts and makes no token, so every
 * sign-in request is refused with the codes the result classes define. Each request is logged.
 */
namespace MasterServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.Commands.Implementation;
    using BelnoFen.GameEngine.Common.Commands.Implementation.Master;
    using BelnoFen.GameEngine.Common.Cryptography;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Network.RUDP;

    /// <summary>
    /// Each accepted socket becomes a Session that runs ReceiveCycle on its own background thread,
    /// and the accept thread adds it to the sessions list under that list's lock. The session
    /// removes itself under the same lock when its loop ends. Stop closes the listener, which makes
    /// AcceptSocket throw and ends the accept thread. It then closes every listed socket, so each
    /// receive loop leaves through its finally block. The publicServers map is shared by all
    /// sessions and is read and written only inside a lock on it.
    /// </summary>
    public class StandInMasterServer : IDisposable
    {
        private readonly ILogger logger;

        /// <summary>
        /// Registered public servers by game key, host and port, so a server registering again
        /// replaces its entry.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, PublicServerInfo>> publicServers =
            new Dictionary<string, KeyValuePair<string, PublicServerInfo>>();

        private readonly List<Session> sessions = new List<Session>();

        private TcpListener listener;

        public StandInMasterServer(ILogger logger)
        {
            this.logger = logger;
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the port (0 picks a free one) and returns the port.
        /// </summary>
        public ushort Start(ushort port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            port = (ushort)((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.AcceptCycle) { IsBackground = true, Name = "MasterServer accept thread" }.Start();
            this.logger.Write("MasterServer stand-in listening on 127.0.0.1:" + port);
            return port;
        }

        public void Stop()
        {
            this.listener?.Stop();
            lock (this.sessions)
            {
                foreach (var session in this.sessions)
                {
                    session.Close();
                }

                this.sessions.Clear();
            }
        }

        private void AcceptCycle()
        {
            var listener = this.listener;
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }

                var session = new Session(this, socket);
                lock (this.sessions)
                {
                    this.sessions.Add(session);
                }

                new Thread(session.ReceiveCycle) { IsBackground = true, Name = "MasterServer session thread" }.Start();
            }
        }

        /// <summary>
        /// One client connection: its crypto state lives on the connection, its stats here.
        /// </summary>
        private class Session : INetworkPeer<LidgrenSocketConnection>
        {
            private readonly HashSet<string> achievements = new HashSet<string>();

            private readonly LidgrenSocketConnection connection = new LidgrenSocketConnection();

            private readonly StandInMasterServer server;

            private readonly Socket socket;

            private readonly Dictionary<string, int> stats = new Dictionary<string, int>();

            public Session(StandInMasterServer server, Socket socket)
            {
                this.server = server;
                this.socket = socket;
                this.connection.Init(socket, Constants.NetworkBufferSize);
            }

            public ILogger Logger => this.server.logger;

            public uint MaxDataPacketSize => Constants.MasterServerMaxDataPacketSize;

            public void Close()
            {
                this.socket.Close();
            }

            public void CloseConnection(LidgrenSocketConnection connection)
            {
                this.Close();
            }

            public void OnDataPacketReceived(LidgrenSocketConnection connection, byte[] dataPacketData, DataPacketSize dataPacketSize)
            {
                INetworkCommand command;
                using (var dataPacket = DataPacket.Parse(
                    dataPacketSize,
                    new ByteArraySegment(dataPacketData, (int)dataPacketSize.SizeWithLengthHeader),
                    connection.CryptoProvider,
                    connection.CompressionProvider))
                {
                    dataPacket.NetworkConnection = connection;
                    command = Global.NetworkCommandBinder(dataPacket);
                }

                if (!(command is BaseCommand<CommandNameMaster> masterCommand))
                {
                    throw new InvalidDataException("Not a master server command");
                }

                this.Logger.Write($"{connection.ClientAddress} requests {masterCommand.CommandName}");
                this.Handle(masterCommand);
            }

            public void ReceiveCycle()
            {
                try
                {
                    this.Logger.Write($"{this.connection.ClientAddress} connected");
                    RSACryptoProvider.GenerateRSACryptoKeys(out var privateKeyXml, out var publicKeyXml);
                    this.Send(new CommandMasterSetupEncryption(publicKeyXml));
                    // the client answers with its AES key, encrypted by the public key just sent
                    this.connection.CryptoProvider = new RSACryptoProvider(privateKeyXml, publicKeyXml);

                    var buffer = new byte[Constants.NetworkBufferSize];
                    int read;
                    while ((read = this.socket.Receive(buffer)) > 0)
                    {
                        this.connection.MemoryStream.Seek(0, SeekOrigin.End);
                        this.connection.MemoryStream.Write(buffer, 0, read);
                        if (NetworkReadUtility.ProcessReceive(this, this.connection))
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex) when (!(ex is SocketException || ex is ObjectDisposedException))
                {
                    this.Logger.WriteException(ex, "MasterServer stand-in: connection error");
                }
                finally
                {
                    this.Logger.Write($"{this.connection.ClientAddress} disconnected");
                    this.Close();
                    this.connection.Dispose();
                    lock (this.server.sessions)
                    {
                        this.server.sessions.Remove(this);
                    }
                }
            }

            private void Handle(BaseCommand<CommandNameMaster> command)
            {
                switch (command)
                {
                    case CommandSetupEncryptionResult result:
                        this.connection.CryptoProvider = new AESCryptoProvider(result.CryptoSharedKey, result.CryptoSharedIv);
                        this.Send(new CommandMasterReady());
                        break;

                    case CommandMasterRegisterPublicServer register:
                        var info = new PublicServerInfo(
                                       register.DeclaredHost,
                                       register.Port,
                                       register.Title,
                                       register.GameVersionId,
                                       isFeatured: false)
                                   {
                                       InternalHostnames = register.InternalHostnames
                                   };
                        lock (this.server.publicServers)
                        {
                            this.server.publicServers[$"{register.GameKey}|{register.DeclaredHost}:{register.Port}"] =
                                new KeyValuePair<string, PublicServerInfo>(register.GameKey, info);
                        }

                        break;

                    case CommandMasterGetPublicServersList request:
                        List<PublicServerInfo> servers;
                        lock (this.server.publicServers)
                        {
                            servers = this.server.publicServers.Values
                                          .Where(pair => pair.Key == request.GameKey)
                                          .Select(pair => pair.Value)
                                          .ToList();
                        }

                        this.Send(new CommandMasterGetPublicServersListResult(servers));
                        break;

                    case CommandMasterSetUserGameStats set:
                        foreach (var delta in set.AchievementsDelta)
                        {
                            if (delta.IsAdd)
                            {
                                this.achievements.Add(delta.Id);
                            }
                            else
                            {
                                this.achievements.Remove(delta.Id);
                            }
                        }

                        foreach (var delta in set.StatsDelta)
                        {
                            this.stats.TryGetValue(delta.Id, out var value);
                            this.stats[delta.Id] = value + delta.Value;
                        }

                        this.Send(new CommandMasterSetUserGameStatsResult(true));
                        break;

                    case CommandMasterGetUserGameStats _:
                        this.Send(
                            new CommandMasterGetUserGameStatsResult(
                                this.achievements.ToArray(),
                                this.stats.Select(pair => new GameStat(pair.Key, pair.Value)).ToArray()));
                        break;

                    case CommandMasterLogin _:
                        this.Send(new CommandMasterLoginResult(MasterLoginErrorCode.LoginOrPasswordIncorrect));
                        break;

                    case CommandMasterSteamLogin _:
                    case CommandMasterSteamRegisterNewUser _:
                        this.Send(new CommandMasterLoginResult(MasterLoginErrorCode.SteamUserNotAssigned));
                        break;

                    case CommandMasterSteamRegisterExistingUser _:
                        this.Send(new CommandMasterLoginResult(MasterLoginErrorCode.LoginOrPasswordIncorrect));
                        break;

                    case CommandMasterSelectUsername _:
                        this.Send(new CommandMasterLoginResult(MasterLoginErrorCode.UsernameInvalid));
                        break;

                    case CommandMasterAuthorize _:
                        this.Send(new CommandMasterAuthorizeResult(MasterLoginErrorCode.LoginOrPasswordIncorrect));
                        break;

                    case CommandMasterGetConnectionToken _:
                        this.Send(new CommandMasterGetConnectionTokenResult(false, false, null, null));
                        break;

                    case CommandMasterCheckToken check:
                        this.Send(new CommandMasterCheckTokenResult(check.ConnectionToken, false, false, 0, null, null));
                        break;

                    default:
                        this.Logger.Write($"{command.CommandName} is not served by the stand-in", LogSeverity.Warning);
                        break;
                }
            }

            private void Send(BaseCommand<CommandNameMaster> command)
            {
                using (var dataPacket = new DataPacket(command))
                {
                    var bytes = dataPacket.ToBytes(this.connection.CryptoProvider, this.connection.CompressionProvider);
                    this.socket.Send(bytes.Data, 0, bytes.Length, SocketFlags.None);
                    Global.BufferManager.ReturnBuffer(ref bytes);
                }
            }
        }
    }
}
