/*
 * Signals that a console command's arguments could not be parsed. Commands may throw it bare;
 * ConsoleCommandsManager then fills in the command, its name and its arguments, and Message builds
 * its text from them.
 */
using System;
using BelnoFen.GameEngine.Common.Extensions;

namespace BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions
{
    /// <summary>
    /// Please don't inherit from this class or any child ones in order to not break server-client exception transferring.
    /// </summary>
    public class ConsoleCommandParsingException : Exception
    {
        public ConsoleCommandParsingException()
        {
        }

        public ConsoleCommandParsingException(string commandName, string[] args, BaseConsoleCommand command)
        {
            this.Command = command;
            this.CommandName = commandName;
            this.Args = args;
        }

        public string[] Args { get; set; }

        public BaseConsoleCommand Command { get; set; }

        public string CommandName { get; set; }

        /// <summary>
        /// Reads the properties at call time, so before they are set it shows a blank name and an
        /// empty description rather than failing.
        /// </summary>
        public override string Message =>
            $"Console command parsing failed: {this.CommandName} {(this.Args != null ? this.Args.GetJoinedString(" ") : string.Empty)}{Environment.NewLine}Command description: {this.Command?.Description}";
    }
}
