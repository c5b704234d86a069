/*
 * A plain stand-in for the game's master server, which cannot be had here: it lets the library's
 * MasterServerClient run against 127.0.0.1. Usage: MasterServer <port>. It serves until the
 * process is stopped.
 */
namespace MasterServer
{
    using System;
    using System.Threading;
    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Logging;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !ushort.TryParse(args[0], out var port))
            {
                Console.WriteLine("Usage: MasterServer <port>");
                return 1;
            }

            Global.Logger.MinSeverityToLog = LogSeverity.Info;
            var server = new StandInMasterServer(Global.Logger);
            server.Start(port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
