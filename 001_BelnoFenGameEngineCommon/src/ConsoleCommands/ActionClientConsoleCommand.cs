/*
 * A console command that runs a delegate with only the parsed arguments; unlike
 * ActionConsoleCommand, it drops the name of the player who ran it.
 */
using System;

namespace BelnoFen.GameEngine.Common.ConsoleCommands
{
    public class ActionClientConsoleCommand : BaseConsoleCommand
    {
        public readonly Action<string[]> Action;

        public ActionClientConsoleCommand(
            string[] nameAliases,
            string description,
            string argsFormat,
            Action<string[]> action)
            : base(nameAliases, description, argsFormat)
        {
            this.Action = action;
        }

        /// <summary>
        /// Convenience form for a command with a single name.
        /// </summary>
        public ActionClientConsoleCommand(
            string nameAlias,
            string description,
            string argsFormat,
            Action<string[]> action) : base(new[] { nameAlias }, description, argsFormat)
        {
            this.Action = action;
        }

        public override void Execute(string[] args, string currentPlayerName)
        {
            // currentPlayerName is not passed on.
            this.Action(args);
        }
    }
}
