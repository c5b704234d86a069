/*
 * Passes every call on to a fixed array of loggers, using its own minimum severity as a first
 * filter. Each child gets its own copy of the message, because loggers such as FileLogger prefix
 * and extend the builder they receive. Without the copy, the second logger would see the first
 * one's formatting. Disposing reaches the children only when the wrapper was built to own them.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Primitives;

    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class CombiningLoggerWrapper : ILogger
    {
        private readonly ILogger[] loggers;

        private volatile bool isDisposed;

        private LogSeverity minSeverityToLog;

        public CombiningLoggerWrapper(ILogger[] loggers, bool isDisposeLoggers)
        {
            this.IsDisposeLoggers = isDisposeLoggers;
            this.loggers = loggers;
        }

        ~CombiningLoggerWrapper()
        {
            this.Dispose();
        }

        public bool IsDisposeLoggers { get; }

        public LogSeverity MinSeverityToLog
        {
            get => this.minSeverityToLog;
            set
            {
                // Pushes the value into every child, so each BaseLogger child writes its own
                // severity announcement when its value actually changes.
                this.minSeverityToLog = value;
                foreach (var logger in this.loggers)
                {
                    logger.MinSeverityToLog = value;
                }
            }
        }

        public void Dispose()
        {
            // The volatile flag makes repeated calls, including the one from the finalizer, return
            // early.
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            if (this.IsDisposeLoggers)
            {
                foreach (var logger in this.loggers)
                {
                    logger.Dispose();
                }
            }

            GC.SuppressFinalize(this);
        }

        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            // Checks the wrapper itself first, then each child in array order, searching nested
            // wrappers depth first; the first match wins.
            if (this is TLogger matchedLogger)
            {
                return matchedLogger;
            }

            foreach (var logger in this.loggers)
            {
                matchedLogger = logger.Find<TLogger>();
                if (matchedLogger != null)
                {
                    return matchedLogger;
                }
            }

            return null;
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
            if (severity < this.MinSeverityToLog)
            {
                return;
            }

            foreach (var logger in this.loggers)
            {
                logger.Write(new AutoStringBuilder(message), severity, connection, isAutoAppendErrorStackTrace);
            }
        }

        public void WriteException(
            Exception exception,
            AutoStringBuilder message,
            INetworkConnection connection = null)
        {
            message.AppendLine();
            message.Append(LoggerHelper.GetExceptionString(exception));
            // The exception text already serves as the trace, so the automatic stack trace is off.
            // Children receive this as a plain Error write, filtered first by the wrapper's
            // minimum.
            this.Write(message, LogSeverity.Error, connection, isAutoAppendErrorStackTrace: false);
        }
    }
}
