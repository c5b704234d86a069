/*
 * Logging contract with a settable minimum severity and IsShouldWrite to test a severity; messages
 * may name the connection involved, exceptions have their own method, and Find returns a logger of
 * a requested class type.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Reflection;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Primitives;

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface ILogger : IDisposable
    {
        LogSeverity MinSeverityToLog { get; set; }

        TLogger Find<TLogger>() where TLogger : class, ILogger;

        bool IsShouldWrite(LogSeverity severity);

        void Write(
            AutoStringBuilder message,
            LogSeverity severity = LogSeverity.Info,
            INetworkConnection connection = null,
            bool isAutoAppendErrorStackTrace = false);

        void WriteException(Exception exception, AutoStringBuilder message, INetworkConnection connection = null);
    }
}
