/*
 * Runs a function on the calling thread while a thread-pool watcher polls an abort check, and
 * aborts the caller if the check returns true. The watcher wakes once per timeout interval, or at
 * once when the finally block signals completion. The timeout is therefore a polling period rather
 * than a deadline: the function may run for many intervals while the check stays false. The abort
 * surfaces as a TimeoutException from RunWithChecks.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;
    using System.Globalization;
    using System.Threading;

    public sealed class WaitFor<TResult>
    {
        private readonly TimeSpan timeout;

        private bool isCompleted;

        private WaitFor(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public static TResult RunWithChecks(
            Func<TResult> function,
            TimeSpan timeout,
            Func<bool> shouldAbortCheckFunction)
        {
            return new WaitFor<TResult>(timeout).RunWithChecks(function, shouldAbortCheckFunction);
        }

        private TResult RunWithChecks(Func<TResult> function, Func<bool> shouldAbortCheckFunction)
        {
            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            if (shouldAbortCheckFunction == null)
            {
                throw new ArgumentNullException(nameof(shouldAbortCheckFunction));
            }

            var waitHandle = new ManualResetEvent(false);
            this.isCompleted = false;

            var watcherThreadStartCallback = new WaitCallback(
                (obj) =>
                    {
                        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                        var thread = (Thread)obj;

                        while (true)
                        {
                            if (this.isCompleted)
                            {
                                return;
                            }

                            waitHandle.WaitOne(this.timeout);

                            // isCompleted is read under the same lock that the finally block takes
                            // to set it, so the watcher stops once the function has returned.
                            lock (this)
                            {
                                if (this.isCompleted)
                                {
                                    return;
                                }
                            }

                            if (!shouldAbortCheckFunction())
                            {
                                continue;
                            }

                            lock (this)
                            {
                                if (this.isCompleted)
                                {
                                    return;
                                }
                            }

                            thread.Abort();
                        }
                    });

            try
            {
                // The calling thread is passed as state so the watcher knows which thread to
                // abort.
                ThreadPool.QueueUserWorkItem(watcherThreadStartCallback, Thread.CurrentThread);
                return function();
            }
            catch (ThreadAbortException e)
            {
                // ResetAbort stops the runtime from raising the abort again at the end of this
                // catch, letting the TimeoutException propagate instead.
                Thread.ResetAbort();
                throw new TimeoutException(
                    $"The operation has timed out after {this.timeout}.",
                    e);
            }
            finally
            {
                lock (this)
                {
                    this.isCompleted = true;
                }

                // Wakes the watcher from its timed wait so it sees isCompleted and exits without
                // calling the check again.
                waitHandle.Set();
            }
        }
    }
}
