/*
 * Runs a fixed-rate loop on the calling thread until isRunning returns false, then calls onStop.
 * Each pass sleeps until at least one step interval has passed since the last scheduled step,
 * calls serverTick once per elapsed interval with the fixed delta 1/fps, and reports steps beyond
 * ten through serverSkipTicks instead of running them. Step times are derived from a running step
 * count, so rounding does not pile up across passes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BelnoFen.GameEngine.Common.Logging;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class GameLoopHelper
    {
        /// <summary>
        /// An arbitrary limit on how many fixed-time steps to run after a hang.
        /// </summary>
        private const int MaxFixedStepsToRun = 10;

        /// <summary>
        /// The loop should be run in its own thread.
        /// </summary>
        /// <param name="serverTick">
        /// Will be called with precise deltaTime which corresponds to the fixedDeltaTime,
        /// no matter how the performance is.
        /// </param>
        /// <param name="serverSkipTicks">
        /// Will be called if for some reasons (like hanging of other server's components,
        /// debugging, hibernation, etc) some ticks were skipped in order to catch up with the current time
        /// </param>
        /// <param name="onStop">Called on loop finish</param>
        public static void Start(
            ushort fps,
            Func<bool> isRunning,
            ServerTick serverTick,
            ServerSkipTicks serverSkipTicks,
            Action onStop)
        {
            // With a Stopwatch frequency of 10,000,000 and fps 60, one step lasts about 166,667
            // ticks and each tick is passed 1/60, about 0.0167 seconds.
            var ticksInSec = (double)Stopwatch.Frequency;
            var skipTicks = ticksInSec / fps;

            var serverFixedDeltaTimeDouble = 1.0 / fps;

            var timer = new Stopwatch();
            timer.Start();

            long totalFixedSteps = 0;
            double nextGameTick = 0;

            while (isRunning())
            {
                try
                {
                    double elapsedSinceNextTickTicks;
                    // nextGameTick holds the stopwatch time of the last step boundary reached, so
                    // the wait ends once a full interval has passed beyond it.
                    while ((elapsedSinceNextTickTicks = timer.ElapsedTicks - nextGameTick)
                           < skipTicks)
                    {
                        // need to sleep a bit
                        var sleepTimeMs = (int)(1000
                                                * (skipTicks - elapsedSinceNextTickTicks)
                                                / ticksInSec);

                        // Remaining ticks are turned into whole milliseconds: 66,667 ticks left at
                        // 10,000,000 per second gives 6 ms, and anything under 1 ms is raised to
                        // 1.
                        if (sleepTimeMs < 1)
                        {
                            // "zero-sleep" still sleeps approximately 1ms
                            sleepTimeMs = 1;
                        }

                        Thread.Sleep(sleepTimeMs);
                    }

                    var elapsedPreciseTicksSinceWait = elapsedSinceNextTickTicks;
                    // Truncation counts only whole intervals: 15.4 intervals elapsed after a hang
                    // launch 15 steps, of which ten run and 5 are reported as skipped.
                    var numOfFixedStepsToLaunch = (int)(elapsedPreciseTicksSinceWait / skipTicks);

                    var numOfFixedStepsToRun = numOfFixedStepsToLaunch;

                    // too late, game loop is hanging
                    if (numOfFixedStepsToRun > MaxFixedStepsToRun)
                    {
                        numOfFixedStepsToRun = MaxFixedStepsToRun;
                        serverSkipTicks(
                            (uint)(numOfFixedStepsToLaunch - numOfFixedStepsToRun),
                            serverFixedDeltaTimeDouble);
                    }

                    for (var i = 0; i < numOfFixedStepsToRun; i++)
                    {
                        serverTick(serverFixedDeltaTimeDouble);
                    }

                    // The counter advances by every launched step, run or skipped, so after the
                    // example above the next boundary is 15 intervals further on and the schedule
                    // stays on its grid.
                    totalFixedSteps += numOfFixedStepsToLaunch;
                    nextGameTick = totalFixedSteps * skipTicks;
                }
                catch (ThreadAbortException ex)
                {
                    // A thread abort is cancelled and logged like any other exception, and the
                    // loop keeps going; when a callback throws, the counter is not advanced, so
                    // the next pass measures from the same boundary.
                    Thread.ResetAbort();
                    Global.Logger.WriteException(ex, "Thread abort in game loop");
                }
                catch (Exception ex)
                {
                    Global.Logger.WriteException(ex, "Unhandled exception in game loop");
                }
            }

            onStop();
        }

        public delegate void ServerSkipTicks(uint skippedTicksCount, double deltaTimeSecondsForEachTick);

        public delegate void ServerTick(double deltaTimeSeconds);
    }
}
