/*
 * Formats each entry by putting a timestamp and a severity label in front of the message, adds
 * the source address on its own line when one is given, and writes it to the trace listeners
 * (the debugger's output window).
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using Primitives;

    /// <summary>
    ///     Debug output logger (to Visual Studio output window).
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class DebugOutputLogger : BaseLogger
    {
        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        ///     resources.
        /// </summary>
        public override void Dispose()
        {
            // nothing to do
        }

        /// <summary>
        ///     Writes the log entry.
        /// </summary>
        protected override void WriteInternal(
            AutoStringBuilder message,
            DateTime date,
            LogSeverity severity = LogSeverity.Log,
            string networkConnectionAddress = null)
        {
            // Each Prepend puts its text at the front, so they run in reverse order: the final
            // text reads date, space, severity, then the message.
            message = message.Prepend(GetSeverityString(severity)).Prepend(" ").Prepend(date.ToString("d.M.yy HH:mm:ss.ffff"));

            if (networkConnectionAddress != null)
            {
                message.AppendLine();
                message.Append("-- from: ").Append(networkConnectionAddress);
            }

            Trace.WriteLine(message.ToString());
        }
    }
}
