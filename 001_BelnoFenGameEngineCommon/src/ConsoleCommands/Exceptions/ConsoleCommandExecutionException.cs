/*
 * Signals that a console command failed while running; ConsoleCommandsManager sets CommandName and
 * logs the message as an error. Message is passed through from the base exception.
 */
using System;

namespace BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions
{
    /// <summary>
    /// Please don't inherit from this class or any child ones in order to not break server-client exception transferring.
    /// </summary>
    public class ConsoleCommandExecutionException : Exception
    {
        public ConsoleCommandExecutionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public string CommandName { get; set; }

        public override string Message => base.Message;
    }
}
