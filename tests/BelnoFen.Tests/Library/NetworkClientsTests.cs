/*
 * Tests the network clients on loopback: TCP, reliable UDP through Lidgren, named-pipe IPC, and
 * the master server client against StandInMasterServer, plus the DNS and port helpers. Tests
 * encode commands with ToBytes and decode what a client sent with DataPacket.Parse and
 * Global.NetworkCommandBinder, using EmptyCryptoProvider.Instance on both sides. What a client
 * received is collected by polling PopReceivedCommands through Poll until a count is reached or
 * time runs out. Timeout bounds the waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.Commands.Implementation.Core;
using BelnoFen.GameEngine.Common.Commands.Implementation.Master;
using BelnoFen.GameEngine.Common.Cryptography;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.MasterserverClient;
using BelnoFen.GameEngine.Common.Network;
using BelnoFen.GameEngine.Common.Network.IPC;
using BelnoFen.GameEngine.Common.Network.RUDP;
using BelnoFen.GameEngine.Common.Network.TCP;
using Lidgren.Network;
using MasterServer;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class NetworkClientsTests
    {
        /// <summary>
        /// Used as the clients' two timeouts, the server socket's receive timeout, the spin waits
        /// and Poll's default limit.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public void TcpClientSendsAndReceivesCommandsAndReportsConnectAndDisconnect()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = CreateTcpClient((ushort)((IPEndPoint)listener.LocalEndpoint).Port);
                client.Connect();
                // Connect returns only after connecting, so WasConnected is already true.
                Assert.True(client.WasConnected);
                // The client's connection waits in the backlog, so it can be accepted after
                // Connect has returned.
                using (var server = listener.AcceptSocket())
                {
                    client.Send(new DataPacket(new CommandNetworkTest(new byte[] { 1, 2, 3 })));
                    var buffer = new byte[1024];
                    server.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                    var count = server.Receive(buffer);
                    var size = DataPacketSize.Read(buffer);
                    // One Receive must hold the whole small packet: the byte count equals the size
                    // read from the packet's own length header.
                    Assert.Equal(count, (int)size.SizeWithLengthHeader);
                    var sent = (CommandNetworkTest)Global.NetworkCommandBinder(
                        DataPacket.Parse(size, new ByteArraySegment(buffer, count), EmptyCryptoProvider.Instance, null));
                    Assert.Equal(new byte[] { 1, 2, 3 }, sent.Data);

                    // two packets, the second split across writes, come back as two commands
                    var bytes = ToBytes(new CommandNetworkTest(new byte[] { 4 })).Concat(ToBytes(new CommandNetworkTest(new byte[] { 5, 6 }))).ToArray();
                    // Sends all but the last 3 bytes, pauses 100 ms, then sends the rest. The
                    // client has to hold the incomplete second packet until its tail arrives.
                    server.Send(bytes, 0, bytes.Length - 3, SocketFlags.None);
                    Thread.Sleep(100);
                    server.Send(bytes, bytes.Length - 3, 3, SocketFlags.None);
                    var received = Poll(client.PopReceivedCommands, 2).Cast<CommandNetworkTest>();
                    // The data of both commands, flattened in order: { 4 } then { 5, 6 }.
                    Assert.Equal(new[] { 4, 5, 6 }, received.SelectMany(c => c.Data).Select(b => (int)b));

                    // Shutting down the server side makes the client see the link close, so
                    // IsConnected turns false and WasDisconnected is set.
                    server.Shutdown(SocketShutdown.Both);
                }

                Assert.True(SpinWait.SpinUntil(() => !client.IsConnected, Timeout));
                Assert.True(client.WasDisconnected);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TcpClientDropsAPacketOverTheMaximumSize()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = CreateTcpClient((ushort)((IPEndPoint)listener.LocalEndpoint).Port);
                client.Connect();
                using (var server = listener.AcceptSocket())
                {
                    // A payload of MasterServerMaxDataPacketSize bytes, plus the command and
                    // header bytes, goes over the client's maximum. The client disconnects and
                    // hands out no command.
                    var bytes = ToBytes(new CommandNetworkTest(new byte[Constants.MasterServerMaxDataPacketSize]));
                    server.Send(bytes);
                    Assert.True(SpinWait.SpinUntil(() => !client.IsConnected, Timeout));
                    Assert.Empty(client.PopReceivedCommands());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TcpClientDisconnectDuringAConnectAttemptEndsItQuietly()
        {
            // a backlog of one, taken by the first connect, leaves the next connect unanswered
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(0);
            try
            {
                var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                // This connection takes the listener's only backlog slot.
                using (var first = new TcpClient())
                {
                    first.Connect(IPAddress.Loopback, port);
                    var client = CreateTcpClient(port);
                    Exception error = null;
                    // Connect blocks, so it runs on its own thread; Record.Exception keeps
                    // whatever it throws for the asserts.
                    var connecting = new Thread(() => error = Record.Exception(client.Connect));
                    connecting.Start();
                    Assert.True(SpinWait.SpinUntil(() => client.IsConnecting, Timeout));
                    // lets the attempt reach its wait for the connect
                    Thread.Sleep(300);

                    // Disconnect must not throw while the attempt is pending. The attempt then
                    // ends with a SocketException whose code is ConnectionAborted, and the client
                    // stays disconnected.
                    Assert.Null(Record.Exception(client.Disconnect));
                    Assert.True(connecting.Join(Timeout));
                    Assert.Equal(SocketError.ConnectionAborted, Assert.IsType<SocketException>(error).SocketErrorCode);
                    Assert.False(client.IsConnected);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ReliableUdpClientExchangesCommandsWithALidgrenServer()
        {
            var port = SocketPortUtility.FindFreePortUDP();
            // The server's application identifier matches the client's last argument; Lidgren
            // refuses connections whose identifiers differ.
            var server = new NetServer(new NetPeerConfiguration("BelnoFen.Tests") { LocalAddress = IPAddress.Loopback, Port = port });
            server.Start();
            try
            {
                var client = new LidgrenSocketClient<LidgrenSocketConnection>(
                    Global.NetworkCommandBinder, c => null, Global.Logger, "127.0.0.1", port,
                    Constants.NetworkBufferSize, Constants.MasterServerMaxDataPacketSize, Timeout, Timeout, "BelnoFen.Tests");
                client.Connect();
                Assert.True(client.WasConnected);
                client.Send(new DataPacket(new CommandNetworkTest(new byte[] { 7, 8 })));

                NetIncomingMessage message = null;
                var stopwatch = Stopwatch.StartNew();
                // Skips status and other non-data messages until a Data message arrives or Timeout
                // passes; WaitMessage returns null when 100 ms pass with nothing.
                while (stopwatch.Elapsed < Timeout && (message == null || message.MessageType != NetIncomingMessageType.Data))
                {
                    message = server.WaitMessage(100);
                }

                // The message body is one whole packet, length header included.
                var bytes = message.ReadBytes(message.LengthBytes);
                var sent = (CommandNetworkTest)Global.NetworkCommandBinder(
                    DataPacket.Parse(DataPacketSize.Read(bytes), new ByteArraySegment(bytes, bytes.Length), EmptyCryptoProvider.Instance, null));
                Assert.Equal(new byte[] { 7, 8 }, sent.Data);

                var reply = server.CreateMessage();
                // The reply body uses the same packet framing that ToBytes gives; ReliableOrdered
                // delivery is used for it.
                reply.Write(ToBytes(new CommandNetworkTest(new byte[] { 9 })));
                server.SendMessage(reply, message.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                var received = (CommandNetworkTest)Poll(client.PopReceivedCommands, 1).Single();
                Assert.Equal(new byte[] { 9 }, received.Data);

                // the client's Lidgren peer, with its socket and thread, ends with the connection
                var peer = (NetPeer)client.GetType().GetField("networkClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
                client.Disconnect();
                Assert.True(client.WasDisconnected);
                Assert.True(SpinWait.SpinUntil(() => peer.Status == NetPeerStatus.NotRunning, Timeout));
            }
            finally
            {
                server.Shutdown("done");
            }
        }

        [Fact]
        public void ReliableUdpClientConnectsEveryTimeToALiveServer()
        {
            var port = SocketPortUtility.FindFreePortUDP();
            var server = new NetServer(new NetPeerConfiguration("BelnoFen.Tests") { LocalAddress = IPAddress.Loopback, Port = port });
            server.Start();
            try
            {
                // a new client for each attempt, as the master client makes; the server's Connected
                // status may come before the processing cycle first waits for a message
                for (var i = 0; i < 60; i++)
                {
                    // The test passes only if none of the 60 Connect or Disconnect calls throws.
                    var client = new LidgrenSocketClient<LidgrenSocketConnection>(
                        Global.NetworkCommandBinder, c => null, Global.Logger, "127.0.0.1", port,
                        Constants.NetworkBufferSize, Constants.MasterServerMaxDataPacketSize, Timeout, Timeout, "BelnoFen.Tests");
                    client.Connect();
                    client.Disconnect();
                }
            }
            finally
            {
                server.Shutdown("done");
            }
        }

        [Fact]
        public void IpcClientSendsAndReceivesCommandsAndRetriesTheSamePipe()
        {
            // The free TCP port serves as a number that makes the pipe name "bfnet" + port unique
            // to this run.
            var port = SocketPortUtility.FindFreePortTCP();
            // the constructor refuses any system but Windows, though Mono has named pipes here too
            var operatingSystem = typeof(OSHelper).GetField(nameof(OSHelper.OperatingSystem));
            var realOperatingSystem = operatingSystem.GetValue(null);
            operatingSystem.SetValue(null, GameEngine.Common.Enums.OperatingSystem.Windows);
            IpcClient<LidgrenSocketConnection> client;
            try
            {
                // The 0.5-second span is the one that differs from the TCP client's settings; with
                // no server, the first Connect ends in a TimeoutException.
                client = new IpcClient<LidgrenSocketConnection>(
                    Global.NetworkCommandBinder, c => null, Global.Logger, "127.0.0.1", port,
                    Constants.NetworkBufferSize, Constants.MasterServerMaxDataPacketSize, Timeout, TimeSpan.FromSeconds(0.5), "bfnet", port);
            }
            finally
            {
                operatingSystem.SetValue(null, realOperatingSystem);
            }

            // no server answers the first attempt; the retry goes to the same pipe
            Assert.Throws<TimeoutException>(client.Connect);
            // One instance in byte mode, opened asynchronously. The wait begins before
            // client.Connect so the server is listening when the client opens the pipe.
            using (var server = new NamedPipeServerStream("bfnet" + port, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var accepted = server.BeginWaitForConnection(null, null);
                client.Connect();
                server.EndWaitForConnection(accepted);
                Assert.True(client.WasConnected);

                client.Send(new DataPacket(new CommandNetworkTest(new byte[] { 1, 2, 3 })));
                var buffer = new byte[1024];
                // In byte mode one Read returns the packet the client just wrote.
                var count = server.Read(buffer, 0, buffer.Length);
                var sent = (CommandNetworkTest)Global.NetworkCommandBinder(
                    DataPacket.Parse(DataPacketSize.Read(buffer), new ByteArraySegment(buffer, count), EmptyCryptoProvider.Instance, null));
                Assert.Equal(new byte[] { 1, 2, 3 }, sent.Data);

                var bytes = ToBytes(new CommandNetworkTest(new byte[] { 4 }));
                server.Write(bytes, 0, bytes.Length);
                Assert.Equal(new byte[] { 4 }, ((CommandNetworkTest)Poll(client.PopReceivedCommands, 1).Single()).Data);

                // the server closes with the client's next packet read only in part: the client's
                // pending read fails, and the link is reported dropped
                client.Send(new DataPacket(new CommandNetworkTest(new byte[] { 5 })));
                // Only one byte of the packet is read before the using block closes the server.
                server.Read(buffer, 0, 1);
            }

            Assert.True(SpinWait.SpinUntil(() => !client.IsConnected, Timeout));
            // WasConnectionDropped, not WasDisconnected, marks a link lost from the other side.
            Assert.True(client.WasConnectionDropped);
        }

        [Fact]
        public void MasterSessionGetsReadyThenServesListsAndStatsAndRefusesEverySignIn()
        {
            // Start(0) lets the system pick the port and returns it, and the client is pointed at
            // that port.
            using (var server = new StandInMasterServer(Global.Logger))
            {
                // the connecting thread is held after the connect, before the master client marks
                // itself connected, so the server's encryption request is answered in that window
                var ready = new ManualResetEventSlim();
                var log = new ListLogger();
                // Blocks the logging thread until Ready fires or Timeout passes.
                log.NewLogEntry += e => { if (e.Message.Contains("established successfully")) ready.Wait(Timeout); };
                var client = new MasterServerClient(Global.NetworkCommandBinder, log, "BelnoFen.Tests", 3)
                             {
                                 IsPreferTCP = true,
                                 ServerHost = "127.0.0.1",
                                 ServerPort = server.Start(0)
                             };
                client.Ready += ready.Set;
                client.ConnectAsync();
                // All eight commands are sent right after ConnectAsync, before the session is
                // ready, and must still be answered.
                client.Send(new CommandMasterRegisterPublicServer("Test server", "test_game", "1.2", "game.lan", 27015, new string[0]));
                client.Send(new CommandMasterGetPublicServersList("test_game"));
                client.Send(new CommandMasterSetUserGameStats(new[] { new GameAchievementDelta("first_win", true) }, new[] { new GameStatDelta("wins", 2) }));
                client.Send(new CommandMasterGetUserGameStats());
                client.Send(new CommandMasterLogin(new byte[] { 1, 2, 3 }));
                client.Send(new CommandMasterSelectUsername("player"));
                client.Send(new CommandMasterSteamRegisterExistingUser("player@game.lan", "password"));
                client.Send(new CommandMasterSteamRegisterNewUser());

                // Seven replies for eight commands: registering gets none, so the servers list
                // result comes first, then the two stats results, then four sign-in results.
                var received = Poll(client.PopReceivedCommands, 7, TimeSpan.FromSeconds(20));
                Assert.True(ready.IsSet);
                var list = Assert.IsType<CommandMasterGetPublicServersListResult>(received[0]);
                Assert.Equal("Test server game.lan 27015", string.Join(" ", list.Servers.Select(s => $"{s.Title} {s.Hostname} {s.Port}")));
                Assert.True(Assert.IsType<CommandMasterSetUserGameStatsResult>(received[1]).IsSuccess);
                var stats = Assert.IsType<CommandMasterGetUserGameStatsResult>(received[2]);
                Assert.Equal(new[] { "first_win" }, stats.AchievementsIds);
                Assert.Equal("wins=2", string.Join(" ", stats.Stats.Select(s => $"{s.Id}={s.Value}")));
                // Each sign-in command is refused with a CommandMasterLoginResult; the error codes
                // follow the send order.
                Assert.Equal(
                    "LoginOrPasswordIncorrect UsernameInvalid LoginOrPasswordIncorrect SteamUserNotAssigned",
                    string.Join(" ", received.Skip(3).Select(c => Assert.IsType<CommandMasterLoginResult>(c).ErrorCode)));

                client.Disconnect();
            }
        }

        [Fact]
        public void MasterClientRaisesFailedToConnectWhenNoServerAnswers()
        {
            var client = new MasterServerClient(Global.NetworkCommandBinder, Global.Logger, "BelnoFen.Tests", 1)
                         {
                             IsPreferTCP = true,
                             ServerHost = "127.0.0.1",
                             ServerPort = SocketPortUtility.FindFreePortTCP()
                         };
            var failed = new ManualResetEventSlim();
            // With nothing listening on the free port, ConnectAsync must raise FailedToConnect
            // within Timeout.
            client.FailedToConnect += (sender, e) => failed.Set();
            client.ConnectAsync();
            try
            {
                Assert.True(failed.Wait(Timeout));
                Assert.False(client.IsConnected);
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public void NetworkHelpersResolveLoopbackAndFindFreePorts()
        {
            // The port suffix and surrounding spaces are ignored.
            Assert.Equal(IPAddress.Loopback, DnsHelper.ResolveAddress("localhost:4007"));
            Assert.Equal(IPAddress.Loopback, DnsHelper.ResolveAddress(" 127.0.0.1 "));

            // A port from each helper must be bindable at once.
            var tcp = new TcpListener(IPAddress.Loopback, SocketPortUtility.FindFreePortTCP());
            tcp.Start();
            tcp.Stop();
            new UdpClient(new IPEndPoint(IPAddress.Loopback, SocketPortUtility.FindFreePortUDP())).Close();

            // Every local hostname must parse as an IPv4 address.
            Assert.All(SocketAddressesUtility.GetLocalHostnames(), host => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(host).AddressFamily));
        }

        private static TcpSocketClient<LidgrenSocketConnection> CreateTcpClient(ushort port)
        {
            return new TcpSocketClient<LidgrenSocketConnection>(
                Global.NetworkCommandBinder, c => null, Global.Logger, "127.0.0.1", port,
                Constants.NetworkBufferSize, Constants.MasterServerMaxDataPacketSize, Timeout, Timeout);
        }

        private static byte[] ToBytes(INetworkCommand command)
        {
            // The packet as written to the wire, length header included, copied into an array of
            // its exact size.
            return new DataPacket(command).ToBytes(EmptyCryptoProvider.Instance, null).CloneDataWithExactSize();
        }

        private static List<INetworkCommand> Poll(Func<INetworkCommand[]> pop, int count, TimeSpan? timeout = null)
        {
            var result = new List<INetworkCommand>();
            var stopwatch = Stopwatch.StartNew();
            // Calls pop every 20 ms and stops once count is reached or the limit passes. The
            // result can exceed count, or fall short on timeout; callers assert on it. E.g. count
            // 2 returns after the call that brings the total to 2 or more.
            while (result.Count < count && stopwatch.Elapsed < (timeout ?? Timeout))
            {
                result.AddRange(pop());
                Thread.Sleep(20);
            }

            return result;
        }
    }
}
