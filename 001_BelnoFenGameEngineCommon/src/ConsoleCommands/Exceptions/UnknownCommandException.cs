/*
 * An exception that carries the name of a console command that could not be found; the name also
 * appears in its message after a fixed prefix.
 */
using System;

namespace BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions
{
    /// <summary>
    /// Please don't inherit from this class or any child ones in order to not break server-client exception transferring.
    /// </summary>
    public class UnknownCommandException : Exception
    {
        public UnknownCommandException(string commandName) : base("Unknown console command: " + commandName)
        {
            this.CommandName = commandName;
        }

        public string CommandName { get; set; }
    }
}
