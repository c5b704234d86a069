/*
 * Shared base for the concrete loggers. The public Write and WriteException apply the common
 * rules, then pass a message, a timestamp and a connection string to the subclass's WriteInternal,
 * which alone decides where the text goes. Write drops messages below MinSeverityToLog. For errors
 * it first appends the current stack trace into the caller's own builder, so that object is
 * changed in place. Subclasses set the protected minSeverityToLog field directly in their
 * constructors, which skips the announcement the property setter writes on later changes.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Primitives;

    /// <summary>
    /// Abstract base class for other loggers.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public abstract class BaseLogger : ILogger
    {
        public const string StackTraceFooter
            = "   _____________________________________________________________________________________";

        public const string StackTraceHeader
            = "   _____________________________________stack trace_____________________________________";

        public const string StackTraceNewLinePadding = "   ";

        protected LogSeverity minSeverityToLog;

        /// <summary>
        /// The finalizer disposes only a logger that is not yet disposed; the subclasses here set
        /// IsDisposed in their own Dispose, so a logger the owner already closed is not closed
        /// again.
        /// </summary>
        ~BaseLogger()
        {
            if (this.IsDisposed)
            {
                return;
            }

            this.Dispose();
        }

        public bool IsDisposed { get; protected set; }

        public LogSeverity MinSeverityToLog
        {
            get => this.minSeverityToLog;
            // Assigning the current value again is ignored, so the severity announcement is
            // written only on a real change.
            set
            {
                if (this.minSeverityToLog == value)
                {
                    return;
                }

                this.minSeverityToLog = value;
                this.OnLogSeverityChanged();
            }
        }

        public abstract void Dispose();

        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            return this as TLogger;
        }

        /// <summary>
        /// Relies on the numeric order of LogSeverity; a severity equal to the minimum passes.
        /// </summary>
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

            // The trace is added only for errors, and callers that already carry one can switch it
            // off, as CombiningLoggerWrapper.WriteException does.
            if (severity == LogSeverity.Error && isAutoAppendErrorStackTrace)
            {
                LoggerHelper.AppendStackTraceToMessage(message.GetInnerStringBuilder(), null, null);
            }

            this.WriteInternal(message, DateTime.Now, severity, connection?.ToString());
        }

        /// <summary>
        /// Unlike Write, this path checks no minimum severity and adds no stack trace, because the
        /// exception text already holds one; the message is always handed to WriteInternal at Error
        /// level.
        /// </summary>
        public void WriteException(
            Exception exception,
            AutoStringBuilder message,
            INetworkConnection connection = null)
        {
            message.AppendLine();
            message.Append(LoggerHelper.GetExceptionString(exception));
            this.WriteInternal(message, DateTime.Now, LogSeverity.Error, connection?.ClientAddress);
        }

        /// <summary>
        /// Every known tag is five characters plus a space, so message text lines up; an unknown
        /// value falls back to its enum name with no trailing space.
        /// </summary>
        protected string GetSeverityString(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug:
                    return "[DBG] ";

                case LogSeverity.Info:
                    return "[INF] ";

                case LogSeverity.Important:
                    return "[IMP] ";

                case LogSeverity.Warning:
                    return "[WRN] ";

                case LogSeverity.Error:
                    return "[ERR] ";

                case LogSeverity.Developer:
                    return "[DEV] ";

                default:
                    return severity.ToString();
            }
        }

        /// <summary>
        /// Goes straight to WriteInternal, so the announcement appears even when Important is below
        /// the new minimum.
        /// </summary>
        protected virtual void OnLogSeverityChanged()
        {
            this.WriteInternal(
                new AutoStringBuilder("Current log severity: ").Append(this.minSeverityToLog.ToString()),
                DateTime.Now,
                LogSeverity.Important);
        }

        protected void WriteDefaultFormat(
            AutoStringBuilder message,
            LogSeverity severity,
            DateTime dateTime,
            string networkConnectionAddress,
            bool isAppendNewLineToEnd)
        {
            // Each Prepend puts text at the front, so the calls run in reverse: the finished line
            // reads timestamp, space, severity tag, then the message.
            message.Prepend(this.GetSeverityString(severity))
                   .Prepend(" ")
                   .Prepend(dateTime.ToString("d.M.yy HH:mm:ss.ffff"));
            if (networkConnectionAddress != null)
            {
                message.AppendLine();
                message.Append(networkConnectionAddress);
            }

            if (isAppendNewLineToEnd)
            {
                message.AppendLine();
            }
        }

        protected abstract void WriteInternal(
            AutoStringBuilder message,
            DateTime date,
            LogSeverity severity = LogSeverity.Important,
            string networkConnectionAddress = null);
    }
}
