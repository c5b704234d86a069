/*
 * One written log message as kept by the in-memory loggers: its text, the time it was written, its
 * severity and the address of the network connection it concerns, if any.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;

    public class LogEntry
    {
        public LogEntry(string message, DateTime date, LogSeverity severity, string networkConnectionAddress)
        {
            this.Message = message;
            this.Date = date;
            this.Severity = severity;
            this.NetworkConnectionAddress = networkConnectionAddress;
        }

        public DateTime Date { get; }

        public string Message { get; }

        public string NetworkConnectionAddress { get; }

        public LogSeverity Severity { get; }

        public override string ToString()
        {
            return this.Date.ToString("d.M.yy HH:mm:ss.ffff") + " [" + this.Severity + "] " + this.Message;
        }
    }
}
