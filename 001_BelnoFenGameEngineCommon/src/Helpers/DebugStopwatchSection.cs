/*
 * Times a scope for logging: construction starts a stopwatch, and disposal, typically at the end
 * of a using block, writes the key and elapsed milliseconds at Info severity.
 */
using System;
using System.Diagnostics;
using BelnoFen.GameEngine.Common.Logging;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public class DebugStopwatchSection : IDisposable
    {
        public readonly string Key;

        private readonly Stopwatch timer;

        public DebugStopwatchSection(string key)
        {
            this.Key = key;
            timer = new Stopwatch();
            timer.Start();
        }

        public void Dispose()
        {
            var severity = LogSeverity.Info;

            // ElapsedMilliseconds is a whole number, so no decimals are printed.
            Global.Logger.Write(
                $"[Stopwatch] {Key}: {timer.ElapsedMilliseconds:0.###}ms",
                severity);
        }
    }
}
