/*
 * Moves the actual writing to a background thread. Callers filter and, for errors, attach the
 * stack trace on their own thread, then add the entry to a locked queue and signal. The thread
 * wakes on the signal, takes the whole queue under the lock and writes the entries to the inner
 * logger outside it, so slow output doesn't block callers. Dispose signals stop, waits for the
 * thread and disposes the inner logger; writes after that go straight to the inner logger on the
 * caller's thread.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading;
    using Network;
    using Primitives;

    /// <summary>
    ///     Asynchronous logger wrapper (for console or debug outputs).
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class AsyncLoggerWrapper : ILogger
    {
        /// <summary>
        /// Used only by the write thread: the queue is moved here under the lock, and the entries
        /// are written after the lock is released.
        /// </summary>
        private readonly List<QueuedLogEntry> logWriteNow = new List<QueuedLogEntry>();

        /// <summary>
        /// Shared between callers and the write thread, and guarded by locking on itself.
        /// </summary>
        private readonly Queue<QueuedLogEntry> logWriteQuery = new Queue<QueuedLogEntry>();

        private readonly ILogger logger;

        /// <summary>
        /// An AutoResetEvent merges several Sets into one wake-up, which is enough because each
        /// wake-up drains the whole queue.
        /// </summary>
        private readonly AutoResetEvent signalEvent = new AutoResetEvent(false);

        /// <summary>
        /// Placed first in the wait array, so it wins when both events are set.
        /// </summary>
        private readonly AutoResetEvent stopEvent = new AutoResetEvent(false);

        private readonly Thread writeThread;

        private volatile bool isDisposed;

        /// <summary>
        /// A local copy of the threshold, so Write can filter without asking the inner logger;
        /// until set, it is default(LogSeverity).
        /// </summary>
        private LogSeverity minSeverityToLog;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AsyncLoggerWrapper" /> class.
        /// </summary>
        public AsyncLoggerWrapper(ILogger logger)
        {
            this.logger = logger;
            // The invariant culture keeps formatted output the same everywhere, and as a
            // background thread it won't keep the process alive.
            this.writeThread = new Thread(this.WriteThreadCycle)
            {
                CurrentCulture = CultureInfo.InvariantCulture,
                Name = "AsyncLoggerWrapper thread",
                IsBackground = true
            };
            this.writeThread.Start();
        }

        /// <summary>
        ///     Finalizes an instance of the <see cref="AsyncLoggerWrapper" /> class.
        /// </summary>
        ~AsyncLoggerWrapper()
        {
            this.Dispose();
        }

        /// <summary>
        ///     Gets or sets the minimal severity to log. Choose "debug" to log everything.
        /// </summary>
        public LogSeverity MinSeverityToLog
        {
            get
            {
                return this.minSeverityToLog;
            }

            set
            {
                this.minSeverityToLog = value;
                // Set on both levels so the inner logger filters the same way.
                this.logger.MinSeverityToLog = value;
            }
        }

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

            this.stopEvent.Set();
            // Join waits until the thread leaves its loop, so the inner logger is not disposed
            // while an entry is being written to it.
            this.writeThread.Join();

            // The inner logger is always disposed here, unlike in the appending wrapper.
            this.logger.Dispose();

            GC.SuppressFinalize(this);
        }

        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            return this as TLogger ?? this.logger.Find<TLogger>();
        }

        public bool IsShouldWrite(LogSeverity severity)
        {
            return severity >= this.MinSeverityToLog;
        }

        /// <summary>
        ///     Writes the message to the logger.
        /// </summary>
        public void Write(
            AutoStringBuilder message,
            LogSeverity severity = LogSeverity.Log,
            INetworkConnection connection = null,
            bool isAutoAppendErrorStackTrace = true)
        {
            if (severity < this.MinSeverityToLog)
            {
                return;
            }

            // The trace is captured here on the caller's thread; captured later on the write
            // thread, it would show the logger's own stack.
            if (severity == LogSeverity.Error && isAutoAppendErrorStackTrace)
            {
                LoggerHelper.AppendStackTraceToMessage(message.GetInnerStringBuilder());
            }

            this.WriteInternal(message, severity, connection);
        }

        /// <summary>
        ///     Write the log entry with the exception info and stack trace.
        /// </summary>
        public void WriteException(Exception exception, AutoStringBuilder message, INetworkConnection connection = null)
        {
            // Goes straight to WriteInternal with no severity check and no extra trace, because
            // the exception string carries one.
            message.AppendLine().Append(LoggerHelper.GetExceptionString(exception));

            this.WriteInternal(message, LogSeverity.Error, connection);
        }

        /// <summary>
        ///     Writes the log entry.
        /// </summary>
        private void WriteInternal(AutoStringBuilder message, LogSeverity severity, INetworkConnection connection)
        {
            if (this.isDisposed)
            {
                // After dispose there is no write thread, so the entry is written synchronously on
                // the caller's thread.
                this.WriteLogEntryToInnerLogger(new QueuedLogEntry(message, severity, connection));
                return;
            }

            lock (this.logWriteQuery)
            {
                // double check
                if (this.isDisposed)
                {
                    // If Dispose ran between the check above and taking the lock, the entry is
                    // dropped instead of queued.
                    return;
                }

                this.logWriteQuery.Enqueue(new QueuedLogEntry(message, severity, connection));
            }

            // Signalled outside the lock so the woken thread does not block on it straight away.
            this.signalEvent.Set();
        }

        /// <summary>
        ///     Writes the log entry to inner logger.
        /// </summary>
        private void WriteLogEntryToInnerLogger(QueuedLogEntry logEntry)
        {
            try
            {
                // Passes false because error traces were already added before queuing.
                this.logger.Write(logEntry.Message, logEntry.Severity, logEntry.NetworkConnnection, false);
            }
            catch (Exception)
            {
                Console.WriteLine("Error with async logging");
            }
        }

        /// <summary>
        ///     Writes the queued entries.
        /// </summary>
        private void WriteQueuedEntries()
        {
            lock (this.logWriteQuery)
            {
                // Copying the entries out and emptying the queue in one locked step means no entry
                // is written twice or lost in between.
                this.logWriteNow.AddRange(this.logWriteQuery);
                this.logWriteQuery.Clear();
            }

            foreach (var logEntry in this.logWriteNow)
            {
                try
                {
                    this.WriteLogEntryToInnerLogger(logEntry);
                }
                catch
                {
                }
            }

            // Cleared for reuse on the next wake-up.
            this.logWriteNow.Clear();
        }

        private void WriteThreadCycle()
        {
            var waitHandles = new WaitHandle[] { this.stopEvent, this.signalEvent };

            try
            {
                while (true)
                {
                    // WaitAny returns the lowest signalled index, so a stop takes precedence over
                    // a pending signal.
                    var isStop = WaitHandle.WaitAny(waitHandles) == 0;
                    if (isStop)
                    {
                        // entries queued before Dispose are still written
                        this.WriteQueuedEntries();
                        return;
                    }

                    this.WriteQueuedEntries();
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        ///     Represents a queued log entry.
        /// </summary>
        private struct QueuedLogEntry
        {
            /// <summary>
            /// Stored as given, not rendered, so the text is produced when the write thread reaches
            /// it.
            /// </summary>
            public readonly AutoStringBuilder Message;

            public readonly INetworkConnection NetworkConnnection;

            public readonly LogSeverity Severity;

            public QueuedLogEntry(AutoStringBuilder message, LogSeverity severity, INetworkConnection networkConnnection)
            {
                this.Message = message;
                this.Severity = severity;
                this.NetworkConnnection = networkConnnection;
            }
        }
    }
}
