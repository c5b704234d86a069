/*
 * Logger that does nothing, exposed as one shared instance: writes and disposal are ignored, and
 * the private constructor keeps callers on Instance.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Primitives;

    /// <summary>
    ///     Logger replacement for cases where logging is not needed to be used.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class NullLogger : ILogger
    {
        // ReSharper disable once InconsistentNaming
        public static readonly NullLogger Instance = new NullLogger();

        private NullLogger()
        {
        }

        /// <summary>
        /// Stored but never consulted; IsShouldWrite answers false whatever this holds.
        /// </summary>
        public LogSeverity MinSeverityToLog { get; set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns null even when asked for NullLogger itself.
        /// </summary>
        public TLogger Find<TLogger>()
            where TLogger : class, ILogger
        {
            return null;
        }

        /// <summary>
        /// Always false, so callers that check first can skip building the message at all.
        /// </summary>
        public bool IsShouldWrite(LogSeverity severity)
        {
            return false;
        }

        public void Write(
            AutoStringBuilder message,
            LogSeverity severity = LogSeverity.Important,
            INetworkConnection connection = null,
            bool isAutoAppendErrorStackTrace = true)
        {
        }

        public void WriteException(
            Exception exception,
            AutoStringBuilder message,
            INetworkConnection connection = null)
        {
        }
    }
}
