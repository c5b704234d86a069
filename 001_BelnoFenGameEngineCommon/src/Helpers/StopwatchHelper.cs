/*
 * Logs the Stopwatch frequency, the derived tick length and whether a high-resolution counter
 * backs it, raising the log severity to Error when it does not.
 */
using System.Diagnostics;
using BelnoFen.GameEngine.Common.Logging;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class StopwatchHelper
    {
        public static void DisplayTimerProperties()
        {
            // Display the timer frequency and resolution.
            var frequency = Stopwatch.Frequency;
            // Integer division gives whole nanoseconds per tick: a frequency of 10,000,000 yields
            // 100.
            var nanosecPerTick = 1_000_000_000 / frequency;

            var logSeverity = LogSeverity.Info;
            string str;
            if (Stopwatch.IsHighResolution)
            {
                str = "Operations timed using the system's high-resolution performance counter.";
            }
            else
            {
                str = "Warning: Operations timed using the DateTime class. Is not high-resolution counter!";
                logSeverity = LogSeverity.Error;
            }

            str += $"{System.Environment.NewLine}  Timer is accurate within {nanosecPerTick} nanoseconds";
            str += $"{System.Environment.NewLine}  Timer frequency in ticks per second = {frequency}";

            // All lines go out as a single log entry at the chosen severity.
            Global.Logger.Write(str, logSeverity);
        }
    }
}
