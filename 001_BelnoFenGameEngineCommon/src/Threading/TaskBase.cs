/*
 * Defines a unit of work that runs once, through DoInternal, and that other threads can block on
 * until it ends or is aborted. A ManualResetEvent is the shared end signal: DoInternal, Abort and
 * Dispose each set HasEnded and then the event, and Wait and WaitForSeconds block on it.
 * Subclasses supply the work in Do. An aborted task skips Do entirely, and a second invocation
 * only logs an error. Once the task has ended, IsFailed and IsSucceeded are decided by ShouldAbort
 * alone.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;
    using System.Threading;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;

    public abstract class TaskBase
    {
        /// <summary>
        /// When set before construction, each new task captures its creation stack trace, so the
        /// error logs in DoInternal can show where the task came from; otherwise that field stays
        /// null.
        /// </summary>
        public static bool DebugIsLogTasksCreationStackTrace;

        public static int lastTaskId;

        public readonly string DebugTaskCreationStackTrace;

        public readonly int Id;

        /// <summary>
        /// Manual-reset, so once set it stays signalled and releases every current and later
        /// waiter, not just one.
        /// </summary>
        private readonly ManualResetEvent endedEvent = new ManualResetEvent(false);

        /// <summary>
        /// This class only reads these two debug fields into its error messages.
        /// </summary>
        public DateTime DebugTaskFinishDateTime;

        public string DebugTaskFinishStackTrace;

        private bool isInvoked;

        protected TaskBase(bool isMainThreadTask)
        {
            this.IsMainThreadTask = isMainThreadTask;

            if (DebugIsLogTasksCreationStackTrace)
            {
                this.DebugTaskCreationStackTrace = Environment.StackTrace;
            }

            // Interlocked.Increment keeps ids unique across threads; the first task gets 1 because
            // the counter starts at 0.
            this.Id = Interlocked.Increment(ref lastTaskId);
        }

        public bool HasEnded { get; private set; }

        /// <summary>
        /// An exception thrown by Do does not make the task failed: DoInternal logs it and ends the
        /// task with ShouldAbort still false, so IsSucceeded is true.
        /// </summary>
        public bool IsFailed => this.HasEnded && this.ShouldAbort;

        public bool IsMainThreadTask { get; private set; }

        public bool IsSucceeded => this.HasEnded && !this.ShouldAbort;

        public bool ShouldAbort { get; private set; }

        public void Abort()
        {
            this.ShouldAbort = true;

            // tell ourselves that we ended to escape from waiting for task result
            this.HasEnded = true;
            this.endedEvent.Set();
        }

        public void AbortWaitForSeconds(float seconds)
        {
            this.Abort();
            this.WaitForSeconds(seconds);
        }

        public void Dispose()
        {
            if (!this.HasEnded)
            {
                this.ShouldAbort = true;
                this.HasEnded = true;
                this.endedEvent.Set();
            }

            // HasEnded is always true by this point, so Wait returns early instead of touching the
            // closed event.
            this.endedEvent.Close();
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public void DoInternal()
        {
            if (this.ShouldAbort)
            {
                // cancelled
                return;
            }

            if (this.HasEnded)
            {
                Global.Logger.Write(
                    $"Task already ended. Task creation stacktrace:{Environment.NewLine}{this.DebugTaskCreationStackTrace}{Environment.NewLine}{Environment.NewLine}Task finish date:{this.DebugTaskFinishDateTime}{Environment.NewLine}Task finish stacktrace:{this.DebugTaskFinishStackTrace}{Environment.NewLine}{Environment.NewLine}Task current execution stacktrace:{Environment.NewLine}{Environment.StackTrace}",
                    LogSeverity.Error);
                return;
            }

            if (this.isInvoked)
            {
                Global.Logger.Write(
                    $"Task already executed. Task creation stacktrace:{Environment.NewLine}{this.DebugTaskCreationStackTrace}{Environment.NewLine}{Environment.NewLine}Task finish date:{this.DebugTaskFinishDateTime}{Environment.NewLine}Task finish stacktrace:{this.DebugTaskFinishStackTrace}{Environment.NewLine}{Environment.NewLine}Task current execution stacktrace:{Environment.NewLine}{Environment.StackTrace}",
                    LogSeverity.Error);
                // A second call that arrives while the first run is still going blocks on the end
                // signal until that run finishes; Wait would call back here from the main thread.
                this.endedEvent.WaitOne();
                return;
            }

            try
            {
                this.isInvoked = true;
                this.Do();
            }
            catch (ThreadAbortException)
            {
                //// Discard. On ThreadAbortException rethrow will occur
            }
            catch (ThreadHelperDisposedException)
            {
                //// Discard.
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(
                    ex,
                    $"Exception during task execution. Task creation stacktrace (in debug build only):{Environment.NewLine}{this.DebugTaskCreationStackTrace}");
            }
            finally
            {
                // Runs after success, exception or abort alike, so waiters are always released.
                this.HasEnded = true;
                this.endedEvent.Set();
            }
        }

        public void Wait()
        {
            if (this.HasEnded)
            {
                return;
            }

            // In this mode, and on the main thread below, the task runs inline on the calling
            // thread instead of blocking on the event; on the main thread an error is logged
            // first.
            if (Global.DebugForceSingleThread)
            {
                DoInternal();
                return;
            }

            if (Global.IsMainThread)
            {
                Global.Logger.Write("Can't wait for task in Main Thread. Invoke it right now", LogSeverity.Error);
                DoInternal();
                return;
            }

            try
            {
                // A short 32 ms wait comes first; if it times out, HasEnded is checked again
                // before the unbounded wait.
                if (this.endedEvent.WaitOne(32))
                {
                    return;
                }
            }
            catch (ThreadAbortException)
            {
                // discard - vsync
            }

            if (this.HasEnded)
            {
                return;
            }

            this.endedEvent.WaitOne();
        }

        public void WaitForSeconds(float seconds)
        {
            try
            {
                this.endedEvent.WaitOne(TimeSpan.FromSeconds(seconds));
            }
            catch (ThreadAbortException)
            {
                // discard - vsync
            }
        }

        /// <summary>
        /// Task types that produce a value override these; the base type has no value and always
        /// throws.
        /// </summary>
        public virtual TResult WaitForSeconds<TResult>(float seconds)
        {
            throw new InvalidOperationException("This task type does not support return values.");
        }

        public virtual TResult WaitForSeconds<TResult>(float seconds, TResult defaultReturnValue)
        {
            throw new InvalidOperationException("This task type does not support return values.");
        }

        protected abstract void Do();
    }
}
