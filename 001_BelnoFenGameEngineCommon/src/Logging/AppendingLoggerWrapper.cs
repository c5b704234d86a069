/*
 * Passes each log call to an inner logger after putting a fixed prefix in front of the message,
 * and forwards severity, Find and filtering to that logger. Dispose disposes the inner logger only
 * when the constructor was told to, so one inner logger can be shared by several wrappers.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using Network;
    using Primitives;

    /// <summary>
    ///     Appending logger wrapper.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class AppendingLoggerWrapper : ILogger
    {
        /// <summary>
        /// Whether this wrapper owns the inner logger; false by default.
        /// </summary>
        private readonly bool isDisposeLogger;

        private readonly ILogger logger;

        /// <summary>
        /// Guards against disposing twice, for example once explicitly and again from the
        /// finalizer.
        /// </summary>
        private volatile bool isDisposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AppendingLoggerWrapper" /> class.
        /// </summary>
        public AppendingLoggerWrapper(ILogger logger, string stringToAppend, bool isDisposeLogger = false)
        {
            this.StringToAppend = stringToAppend;
            this.logger = logger;
            this.isDisposeLogger = isDisposeLogger;
        }

        /// <summary>
        ///     Finalizes an instance of the <see cref="AppendingLoggerWrapper" /> class.
        /// </summary>
        ~AppendingLoggerWrapper()
        {
            // Runs Dispose on the finalizer thread when the wrapper was never disposed, which also
            // disposes an owned inner logger.
            this.Dispose();
        }

        /// <summary>
        ///     Gets or sets the minimal severity to log. Choose "debug" to log everything.
        /// </summary>
        public LogSeverity MinSeverityToLog
        {
            get
            {
                // The wrapper has no threshold of its own: reading or setting this reads or
                // changes the inner logger's, which affects every other user of that logger.
                return this.logger.MinSeverityToLog;
            }

            set
            {
                this.logger.MinSeverityToLog = value;
            }
        }

        /// <summary>
        /// Despite its name, this text is put at the start of the message.
        /// </summary>
        public string StringToAppend { get; }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        ///     resources.
        /// </summary>
        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            if (this.isDisposeLogger)
            {
                this.logger.Dispose();
            }

            GC.SuppressFinalize(this);
        }

        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            // Returns this wrapper when it matches the type, otherwise searches further down the
            // chain.
            return this as TLogger ?? this.logger.Find<TLogger>();
        }

        public bool IsShouldWrite(LogSeverity severity)
        {
            return this.logger.IsShouldWrite(severity);
        }

        /// <summary>
        ///     Logs the specified message.
        /// </summary>
        public void Write(
            AutoStringBuilder message,
            LogSeverity severity = LogSeverity.Log,
            INetworkConnection connection = null,
            bool isAutoAppendErrorStackTrace = true)
        {
            // Filtering before the prefix is added saves that work for messages that would be
            // dropped anyway.
            if (severity < this.MinSeverityToLog)
            {
                return;
            }

            this.WriteInternal(
                message,
                severity,
                connection,
                isAutoAppendErrorStackTrace: isAutoAppendErrorStackTrace);
        }

        /// <summary>
        ///     Logs the specified exception and error message.
        /// </summary>
        public void WriteException(Exception exception, AutoStringBuilder message, INetworkConnection connection = null)
        {
            message.AppendLine();
            message.Append(LoggerHelper.GetExceptionString(exception));
            // Passes false for the automatic stack trace because the exception string already
            // contains one.
            this.Write(message, LogSeverity.Error, connection, false);
        }

        /// <summary>
        ///     Logs the specified message with the prefix prepended.
        /// </summary>
        private void WriteInternal(
            AutoStringBuilder message,
            LogSeverity severity,
            INetworkConnection networkConnection,
            bool isAutoAppendErrorStackTrace)
        {
            try
            {
                message.Prepend(this.StringToAppend);
                this.logger.Write(
                    message,
                    severity,
                    networkConnection,
                    isAutoAppendErrorStackTrace: isAutoAppendErrorStackTrace);
            }
            catch (Exception ex)
            {
                // Logging faults are printed to the console and not passed on, so a failing logger
                // never breaks its caller.
                Console.WriteLine("Error with appending logger" + LoggerHelper.GetExceptionString(ex));
            }
        }
    }
}
