using System;
using System.Linq;
using System.Threading;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Helpers;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.Paralell;
using BelnoFen.GameEngine.Common.Threading;
using Xunit;
using Task = BelnoFen.GameEngine.Common.Threading.Task;

namespace BelnoFen.Tests.Library
{
    public class ThreadingTests
    {
        [Fact]
        public void PoolRunsAddedTasksOnItsThreads()
        {
            using (var pool = new CustomThreadPool("tests", 2))
            {
                var started = new ManualResetEvent(false);
                var gate = new ManualResetEvent(false);
                var onPool = new Task<int>(
                    () =>
                    {
                        started.Set();
                        gate.WaitOne(5000);
                        return CustomThreadPool.GetThreadPoolForThread(Thread.CurrentThread) == pool ? 7 : -7;
                    },
                    false);
                var plain = new Task(() => { }, false);
                pool.AddTask(onPool, allowFromBackgroundThreads: true);
                pool.AddTask(plain, allowFromBackgroundThreads: true);

                Assert.True(started.WaitOne(5000));
                Assert.Equal(-1, onPool.WaitForSeconds<int>(0.05f, -1));
                gate.Set();
                Assert.Equal(7, onPool.Result);
                plain.Wait();
                Assert.True(plain.IsSucceeded && onPool.IsSucceeded);
                Assert.Throws<InvalidOperationException>(() => plain.WaitForSeconds<int>(0.01f));

                var aborted = new Task<int>(() => 1, false);
                aborted.Abort();
                pool.AddTask(aborted, allowFromBackgroundThreads: true);
                Assert.Equal(-1, aborted.WaitForSeconds<int>(5, -1));
                Assert.True(aborted.IsFailed);
            }
        }

        [Fact]
        public void MainThreadWaitingOnARunningTaskBlocksUntilItEnds()
        {
            Assert.Equal("True 1", FreshDomain.Run(MainThreadWaitsOnRunningTask));
        }

        [Fact]
        public void RunWithChecksReturnsTheResultAndTimesOutWhenTheCheckAsksToAbort()
        {
            Assert.Equal(5, WaitFor<int>.RunWithChecks(() => 5, TimeSpan.FromMilliseconds(20), () => false));

            var checks = 0;
            Assert.Throws<TimeoutException>(
                () => WaitFor<int>.RunWithChecks(
                    () =>
                    {
                        Thread.Sleep(5000);
                        return 1;
                    },
                    TimeSpan.FromMilliseconds(20),
                    () => ++checks > 2));
        }

        [Fact]
        public void ForEachVisitsEveryItemOnceAndLogsAFailingItem()
        {
            var log = new ListLogger();
            Global.Logger = log;
            var items = Enumerable.Range(0, 11).ToArray();
            var visits = new int[items.Length];
            AtomicParallel.ForEach(
                items,
                (index, item) =>
                {
                    Interlocked.Increment(ref visits[index]);
                    if (item == 3)
                    {
                        throw new InvalidOperationException("item 3");
                    }
                },
                4);

            Assert.All(visits, v => Assert.Equal(1, v));
            Assert.Contains(log.Log, e => e.Severity == LogSeverity.Error && e.Message.Contains("item 3"));
        }

        [Fact]
        public void GameLoopTicksAtTheFixedStepSkipsTicksAfterAHangAndStops()
        {
            var ticks = 0;
            var delta = 0.0;
            uint skipped = 0;
            var stopped = false;
            GameLoopHelper.Start(
                100,
                () => ticks < 15,
                d =>
                {
                    delta = d;
                    if (++ticks == 2)
                    {
                        Thread.Sleep(300);
                    }
                },
                (count, d) => skipped += count,
                () => stopped = true);

            Assert.True(stopped);
            Assert.Equal(0.01, delta, 6);
            Assert.True(skipped > 0);
        }

        private static void MainThreadWaitsOnRunningTask()
        {
            // The first touch of Global in this domain makes this thread the main thread.
            var log = new ListLogger();
            Global.Logger = log;
            using (var pool = new CustomThreadPool("main wait", 2))
            {
                var started = new ManualResetEvent(false);
                var task = new Task(
                    () =>
                    {
                        started.Set();
                        Thread.Sleep(300);
                    },
                    false);
                pool.AddTask(task);
                started.WaitOne(5000);
                task.Wait();
                var reruns = log.Log.Count(e => e.Message.StartsWith("Task already executed"));
                AppDomain.CurrentDomain.SetData("result", task.IsSucceeded + " " + reruns);
            }
        }
    }
}
