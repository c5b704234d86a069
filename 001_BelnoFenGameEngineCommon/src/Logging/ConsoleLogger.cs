/*
 * Prints log lines to the process console in colour. The timestamp is dark grey, the severity tag
 * and message take a colour chosen by severity, and the connection address follows on a dark grey
 * line prefixed with "  #". Nothing is printed when the process start info asks for a hidden
 * window or no window, or after disposal. Dispose puts back the foreground colour found at
 * construction.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using BelnoFen.GameEngine.Common.Primitives;

    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class ConsoleLogger : BaseLogger
    {
        private readonly bool isSuppressed;

        private readonly ConsoleColor savedConsoleForegroundColor;

        public ConsoleLogger(LogSeverity minSeverityToLog = LogSeverity.Info)
        {
            this.minSeverityToLog = minSeverityToLog;

            var processStartInfo = Process.GetCurrentProcess().StartInfo;
            // Decided once at construction; the check is not repeated per write.
            this.isSuppressed = processStartInfo.WindowStyle == ProcessWindowStyle.Hidden
                                || processStartInfo.CreateNoWindow;

            this.savedConsoleForegroundColor = Console.ForegroundColor;
        }

        public override void Dispose()
        {
            Console.ForegroundColor = this.savedConsoleForegroundColor;

            this.IsDisposed = true;
        }

        protected override void WriteInternal(
            AutoStringBuilder message,
            DateTime date,
            LogSeverity severity = LogSeverity.Important,
            string networkConnectionAddress = null)
        {
            if (this.isSuppressed || this.IsDisposed)
            {
                return;
            }

            // Colours are set before each part and never reset after the line, which is why
            // Dispose restores the saved colour.
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write(date.ToString("d.M.yy HH:mm:ss.ffff"));
            Console.Write(" ");

            Console.ForegroundColor = GetColorForSeverity(severity);
            Console.Write(this.GetSeverityString(severity));
            Console.WriteLine(message.ToString());

            if (networkConnectionAddress != null)
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write("  #");
                Console.WriteLine(networkConnectionAddress);
            }
        }

        /// <summary>
        /// Debug and any unknown severity fall through to White, the same colour as Important.
        /// </summary>
        private static ConsoleColor GetColorForSeverity(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Info:
                    return ConsoleColor.Gray;

                case LogSeverity.Important:
                    return ConsoleColor.White;

                case LogSeverity.Warning:
                    return ConsoleColor.Yellow;

                case LogSeverity.Error:
                    return ConsoleColor.Red;

                case LogSeverity.Developer:
                    return ConsoleColor.Magenta;

                default:
                    return ConsoleColor.White;
            }
        }
    }
}
