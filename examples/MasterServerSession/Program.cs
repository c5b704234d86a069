/*
 * Uses the library as a game does: connects a MasterServerClient to the master server at the host
 * and port on the command line, registers a public server, lists the public servers, sets and
 * reads back user stats, prints each result and disconnects. Usage: MasterServerSession <host> <port>
 */
namespace MasterServerSession
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Commands.Implementation.Master;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.MasterserverClient;
    using BelnoFen.GameEngine.Common.Network;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exits with 1 unless there are exactly two arguments and the second parses as a
            // ushort.
            if (args.Length != 2 || !ushort.TryParse(args[1], out var port))
            {
                Console.WriteLine("Usage: MasterServerSession <host> <port>");
                return 1;
            }

            // Warnings and errors are still logged; lower severities are dropped, which keeps the
            // console output to the printed results.
            Global.Logger.MinSeverityToLog = LogSeverity.Warning;
            var client = new MasterServerClient(Global.NetworkCommandBinder, Global.Logger, GameInfoProvider.GameName, 3)
                         {
                             IsPreferTCP = true,
                             ServerHost = args[0],
                             ServerPort = port
                         };
            // Connection events only print; failing to connect does not stop the loop below, which
            // then waits out its time limit.
            client.Ready += () => Console.WriteLine("Master server ready");
            client.FailedToConnect += (sender, e) => Console.WriteLine("Cannot connect to " + args[0] + ":" + port);
            client.ConnectAsync();

            // sent as soon as the link is ready
            client.Send(
                new CommandMasterRegisterPublicServer(
                    "Example server",
                    GameInfoProvider.GameKey,
                    GameInfoProvider.VersionString,
                    "127.0.0.1",
                    GameInfoProvider.DefaultGameServerPort,
                    SocketAddressesUtility.GetLocalHostnames()));
            client.Send(new CommandMasterGetPublicServersList(GameInfoProvider.GameKey));
            client.Send(
                new CommandMasterSetUserGameStats(
                    new[] { new GameAchievementDelta("first_win", true) },
                    new[] { new GameStatDelta("wins", 1), new GameStatDelta("score", 150) }));
            client.Send(new CommandMasterGetUserGameStats());

            // Counts each received command of any type, not only the three cases handled below.
            var answers = 0;
            var stopwatch = Stopwatch.StartNew();
            // Polls for replies every 50 ms, stopping after three commands have arrived or 15
            // seconds have passed, whichever comes first.
            while (answers < 3 && stopwatch.Elapsed < TimeSpan.FromSeconds(15))
            {
                foreach (var command in client.PopReceivedCommands())
                {
                    answers++;
                    switch (command)
                    {
                        case CommandMasterGetPublicServersListResult list:
                            Console.WriteLine("Public servers: " + list.Servers.Count);
                            foreach (var server in list.Servers)
                            {
                                Console.WriteLine($"  {server.Title} at {server.Hostname}:{server.Port}, version {server.Version}");
                            }

                            break;
                        case CommandMasterSetUserGameStatsResult result:
                            Console.WriteLine("Stats set: " + result.IsSuccess);
                            break;
                        case CommandMasterGetUserGameStatsResult stats:
                            // AchievementsIds are printed comma-separated, and stats are printed
                            // as id=value pairs.
                            Console.WriteLine("Achievements: " + string.Join(", ", stats.AchievementsIds));
                            Console.WriteLine("Stats: " + string.Join(", ", stats.Stats.Select(stat => stat.Id + "=" + stat.Value)));
                            break;
                    }
                }

                Thread.Sleep(50);
            }

            // Disconnects in every case. The exit code is 0 only when three replies arrived.
            client.Disconnect();
            Console.WriteLine(answers == 3 ? "Disconnected" : "Disconnected without all answers");
            return answers == 3 ? 0 : 1;
        }
    }
}
