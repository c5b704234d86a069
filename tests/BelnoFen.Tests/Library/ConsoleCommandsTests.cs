/*
 * Tests ConsoleCommandsManager: registering commands under aliases, parsing and running typed
 * lines, the built-in help and per-command help, autocomplete, and how failures are logged. Each
 * test class instance installs a ListLogger as Global.Logger. xUnit creates a new instance per
 * test, so the last log entry is read as the outcome of the line just run. The listener test goes
 * through the shared Global.ConsoleCommandsManager and removes its command in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.ConsoleCommands;
using BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.Utils;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class ConsoleCommandsTests
    {
        private readonly ListLogger log = new ListLogger();

        public ConsoleCommandsTests()
        {
            Global.Logger = this.log;
        }

        [Fact]
        public void RegisteredCommandsRunWithTheirArgumentsAndShowInHelp()
        {
            var manager = new ConsoleCommandsManager();
            string teleported = null;
            // Registers a command under two aliases. Its action adds the first two arguments and
            // joins the rest, from index 2, into a player name.
            manager.AddCommand(
                new ActionConsoleCommand(
                    new[] { "teleport", "tp" },
                    "Moves a player",
                    "<x> <y> <player name>",
                    (args, player) => teleported = $"{int.Parse(args[0]) + int.Parse(args[1])} {BaseConsoleCommand.ParsePlayerName(args, 2)} by {player}"));
            var heal = new HealCommand();
            manager.AddCommand(heal);

            // Case and spacing are tolerated: TP matches the tp alias and the empty parts are
            // dropped. The arguments become 10, 20, Dark and Knight, so the result is 30 followed
            // by "Dark Knight".
            manager.ExecuteCommand("  TP 10  20 Dark   Knight", "admin");
            manager.ExecuteCommand("heal 5", null);
            Assert.Equal("30 Dark Knight by admin", teleported);
            Assert.Equal(5, heal.Healed);

            // Help is logged at Important severity. It lists each command's aliases joined by "|",
            // with its argument text on the next line.
            manager.ExecuteCommand("help", null);
            var help = this.log.Log.Last();
            Assert.Equal(LogSeverity.Important, help.Severity);
            Assert.Contains("teleport|tp" + Environment.NewLine + "* Args: <x> <y> <player name>", help.Message);
            Assert.Contains("heal|cure", help.Message);

            // A "?" after a command shows that command's own help, with a full stop added to its
            // description.
            manager.ExecuteCommand("tp ?", null);
            Assert.Contains("Command: teleport|tp" + Environment.NewLine + "Description: Moves a player.", this.log.Log.Last().Message);

            // Suggestions match by prefix without regard to case and include the built-in help
            // command.
            Assert.Equal(new[] { "heal", "help" }, manager.SuggestAutocomplete("HE"));
            // Registering a second command whose aliases are already taken throws.
            Assert.Throws<Exception>(() => manager.AddCommand(new HealCommand()));
        }

        /// <summary>
        /// Each bad line ends as one Error entry. An unknown name is reported by name. A missing or
        /// unparsable argument is reported as wrong syntax with the args text. An exception from
        /// Execute is shown after an "Error: " prefix.
        /// </summary>
        [Theory]
        [InlineData("fly", "Unknown command: fly")]
        [InlineData("heal", "Wrong syntax. Proper syntax is: <amount>")]
        [InlineData("heal many", "Wrong syntax. Proper syntax is: <amount>")]
        [InlineData("heal -1", "Error: Cannot heal a negative amount")]
        [InlineData("heal 1000", "Error: Too much")]
        public void FailuresAreReportedAsErrors(string line, string expected)
        {
            var manager = new ConsoleCommandsManager();
            manager.AddCommand(new HealCommand());
            manager.ExecuteCommand(line, null);

            var entry = this.log.Log.Last();
            Assert.Equal(LogSeverity.Error, entry.Severity);
            Assert.Equal(expected, entry.Message);
        }

        [Fact]
        public void ConsoleListenerFeedsTypedLinesToTheGlobalManager()
        {
            var heard = new ManualResetEvent(false);
            // The action only sets the event, which tells the test that the line reached the
            // command.
            var command = new ActionClientConsoleCommand("test_echo", "Echo", null, args => heard.Set());
            Global.ConsoleCommandsManager.AddCommand(command);
            try
            {
                // The listener reads the reader's lines and runs them; the wait allows up to five
                // seconds for the line to be handled.
                new ConsoleListener(new StringReader("test_echo hello" + Environment.NewLine));
                Assert.True(heard.WaitOne(5000));
            }
            finally
            {
                // The global manager outlives the test, so the command is removed even if the wait
                // fails.
                Global.ConsoleCommandsManager.RemoveCommand(command);
            }
        }

        /// <summary>
        /// Throws a ConsoleCommandExecutionException for negative amounts and a plain
        /// InvalidOperationException above 100, so both error paths of the manager are covered.
        /// </summary>
        private class HealCommand : BaseConsoleCommand
        {
            public HealCommand()
                : base(new[] { "heal", "cure" }, "Heals", "<amount>")
            {
            }

            public int Healed { get; private set; }

            public override void Execute(string[] args, string currentPlayerName)
            {
                var amount = int.Parse(args[0]);
                if (amount < 0)
                {
                    throw new ConsoleCommandExecutionException("Cannot heal a negative amount");
                }

                if (amount > 100)
                {
                    throw new InvalidOperationException("Too much");
                }

                this.Healed = amount;
            }
        }
    }
}
