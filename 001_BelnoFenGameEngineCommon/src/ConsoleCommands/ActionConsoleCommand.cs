/*
 * A console command whose delegate receives the parsed arguments and the name of the player who
 * ran it, for commands that act on or report to that player. The manager's built-in help command
 * is registered as one of these.
 */
using System;
using System.Reflection;

namespace BelnoFen.GameEngine.Common.ConsoleCommands
{
    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    public class ActionConsoleCommand : BaseConsoleCommand
    {
        public readonly Action<string[], string> Action;

        /// <summary>
        /// Currently executing player name is provided as second action argument
        /// </summary>
        public ActionConsoleCommand(
            string[] nameAliases,
            string description,
            string argsFormat,
            Action<string[], string> action)
            : base(nameAliases, description, argsFormat)
        {
            this.Action = action;
        }

        /// <summary>
        /// Currently executing player name is provided as second action argument
        /// </summary>
        public ActionConsoleCommand(
            string nameAlias,
            string description,
            string argsFormat,
            Action<string[], string> action) : base(new[] { nameAlias }, description, argsFormat)
        {
            this.Action = action;
        }

        /// <summary>
        /// Exceptions from the delegate propagate to ConsoleCommandsManager, which turns them into
        /// logged syntax errors or execution errors.
        /// </summary>
        public override void Execute(string[] args, string currentPlayerName)
        {
            this.Action(args, currentPlayerName);
        }
    }
}
