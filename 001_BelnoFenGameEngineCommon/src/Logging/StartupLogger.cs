/*
 * Collects log entries in memory, in call order, so they can be handed on once a real logger
 * exists. Every Write and WriteException is stored whatever MinSeverityToLog holds, with no
 * connection address and no automatic stack trace; only IsShouldWrite consults the minimum. The
 * Log property returns a sorted copy and leaves the buffer unchanged.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Primitives;

    /// <summary>
    /// Logger for startup messages.
    /// We use it to save startup messages before we can open a log file.
    /// I.e. when something like logger factory is not available yet.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class StartupLogger : ILogger
    {
        private readonly List<LogEntry> log;

        public StartupLogger()
        {
            this.log = new List<LogEntry>(10);
        }

        ~StartupLogger()
        {
            this.Dispose();
        }

        /// <summary>
        /// Builds a new array on each read; OrderBy is a stable sort, so entries with equal
        /// timestamps keep their insertion order.
        /// </summary>
        public LogEntry[] Log => this.log.OrderBy(le => le.Date).ToArray();

        public LogSeverity MinSeverityToLog { get; set; }

        /// <summary>
        /// Only stops the finalizer; the buffered entries stay readable after disposal.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            return this as TLogger;
        }

        public bool IsShouldWrite(LogSeverity severity)
        {
            return severity >= this.MinSeverityToLog;
        }

        public void Write(
            AutoStringBuilder message,
            LogSeverity severity = LogSeverity.Important,
            INetworkConnection connection = null,
            bool isAutoAppendErrorStackTrace = true)
        {
            this.log.Add(new LogEntry(message.ToString(), DateTime.Now, severity, null));
        }

        public void WriteException(
            Exception exception,
            AutoStringBuilder message,
            INetworkConnection connection = null)
        {
            // The message, a line break and the exception text are joined into one entry at Error
            // level.
            this.log.Add(
                new LogEntry(
                    (message + Environment.NewLine + LoggerHelper.GetExceptionString(exception)).ToString(),
                    DateTime.Now,
                    LogSeverity.Error,
                    null));
        }
    }
}
