/*
 * Keeps log entries in memory in storage of fixed capacity and raises NewLogEntry for each stored
 * entry, so a viewer can update live; Log returns the stored entries sorted by time.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using DataStructures;
    using Primitives;

    /// <summary>
    ///     List logger.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class ListLogger : BaseLogger
    {
        /// <summary>
        /// Log runs a deferred LINQ query, so this storage is re-sorted by Date on every
        /// enumeration.
        /// </summary>
        private readonly CycledArrayStorage<LogEntry> log;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ListLogger" /> class.
        /// </summary>
        public ListLogger(LogSeverity minSeverityToLog = LogSeverity.Debug)
        {
            this.minSeverityToLog = minSeverityToLog;
            // The capacity is fixed at 1500 entries and cannot be set through the constructor.
            var logCapacity = 1500u;
            this.log = new CycledArrayStorage<LogEntry>(logCapacity);
        }

        /// <summary>
        ///     Occurs when log new entry.
        /// </summary>
        public event NewLogEntryCallback NewLogEntry;

        /// <summary>
        ///     Gets the log.
        /// </summary>
        public IEnumerable<LogEntry> Log => this.log.CurrentEntries.OrderBy(le => le.Date);

        /// <summary>
        ///     Clears the log.
        /// </summary>
        public void ClearLog()
        {
            this.log.Clear();
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged
        ///     resources.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        ///     Raises the <see cref="E:NewLogEntry" /> event.
        /// </summary>
        protected virtual void OnNewLogEntry(LogEntry logEntry)
        {
            this.NewLogEntry?.Invoke(logEntry);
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
            // The message becomes a string here, so later changes to the builder don't alter the
            // stored entry.
            var entry = new LogEntry(message.ToString(), date, severity, networkConnectionAddress);
            this.log.Add(entry);

            // The event runs on the writing thread, after the entry is stored.
            this.OnNewLogEntry(entry);
        }

        /// <summary>
        ///     Represents a callback for new log entry.
        /// </summary>
        public delegate void NewLogEntryCallback(LogEntry logEntry);
    }
}
