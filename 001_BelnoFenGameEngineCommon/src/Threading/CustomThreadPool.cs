/*
 * Runs queued background jobs on a fixed set of below-normal-priority worker threads. AddTask puts
 * a task in the queue and releases one semaphore permit. A worker wakes on that permit, moves the
 * task from the queue to the running list under tasksSyncRoot, and runs it through ProcessTask.
 * Setting the stop event makes blocked workers leave their loop. The queue, the running list and
 * tasksRemains are shared across threads and are only changed under tasksSyncRoot. A static map
 * from thread to pool lets code find the pool that owns the current thread; a worker leaves it when
 * its cycle ends.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Logging;

    /// <summary>
    /// Implementation of a thread pool for background jobs.
    /// Provides the ability to walk through all tasks.
    /// </summary>
    public class CustomThreadPool : IDisposable
    {
        public readonly string Name;

        /// <summary>
        /// Same value as ThreadsCountTotal, stored as a ushort.
        /// </summary>
        public readonly ushort ThreadsCountMaxActive;

        public readonly int ThreadsCountTotal;

        /// <summary>
        /// Currently processing tasks
        /// </summary>
        private readonly List<TaskBase> currentProcessingTasks = new List<TaskBase>();

        /// <summary>
        /// Tasks queue
        /// </summary>
        private readonly Queue<TaskBase> queuedTasks = new Queue<TaskBase>();

        /// <summary>
        /// Semaphore to signal threads about new job added
        /// </summary>
        private readonly Semaphore semaphoreJobsCounter;

        /// <summary>
        /// Signals all threads to quit
        /// </summary>
        private readonly ManualResetEvent signalStop = new ManualResetEvent(false);

        /// <summary>
        /// CustomThreadPool threads
        /// </summary>
        private readonly Thread[] threads;

        /// <summary>
        /// Sync root for task queue and counter
        /// </summary>
        private readonly object tasksSyncRoot = new object();

        /// <summary>
        /// Array of wait handles: stop event and semaphore for threads semaphoreJobsCounter
        /// </summary>
        private readonly WaitHandle[] waitHandlesStopAndSemaphoreJobsCounter;

        private volatile bool isDisposed;

        /// <summary>
        /// Counts queued plus running tasks: AddTask raises it, and it drops when ClearTasks drains
        /// a queued task or when a running task leaves currentProcessingTasks.
        /// </summary>
        private int tasksRemains;

        /// <summary>
        /// Thread -> CustomThreadPool; concurrent, because a pool made on one thread adds to it
        /// while the workers of other pools read it.
        /// </summary>
        private static readonly ConcurrentDictionary<Thread, CustomThreadPool> threadBindingToThreadPoolDictionary
            = new ConcurrentDictionary<Thread, CustomThreadPool>();

        /// <summary>
        /// Initializes a new instance of the CustomThreadPool class
        /// </summary>
        public CustomThreadPool(string name, int threadsCountMax)
        {
            this.Name = name;
            // The processor count is raised to at least 2 and then capped by threadsCountMax, so
            // the cap wins: 8 processors with a max of 4 gives 4, 1 processor with a max of 4
            // gives 2, and any count with a max of 1 gives 1.
            var activeThreadsCount = Global.ProcessorsCount;
            if (activeThreadsCount < 2)
            {
                activeThreadsCount = 2;
            }

            if (activeThreadsCount > threadsCountMax)
            {
                activeThreadsCount = threadsCountMax;
            }

            this.ThreadsCountTotal = activeThreadsCount;

            // Starts with no permits, so workers block until AddTask releases one permit per
            // queued task.
            this.semaphoreJobsCounter = new Semaphore(0, int.MaxValue);
            // The order matters: WaitAny returns the lowest signalled index, so stop (index 0)
            // wins over a pending job permit (index 1).
            this.waitHandlesStopAndSemaphoreJobsCounter = new WaitHandle[]
                                                              {
                                                                  this.signalStop,
                                                                  this.semaphoreJobsCounter
                                                              };

            this.threads = new Thread[activeThreadsCount];
            this.ThreadsCountMaxActive = (ushort)activeThreadsCount;
            this.CreateAndStartThreads();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CustomThreadPool()
        {
            // The finalizer runs the same shutdown as Dispose, which does nothing if the pool was
            // already disposed.
            this.Dispose();
        }

        /// <summary>
        /// Is stop signal is active?
        /// </summary>
        public bool IsProcessingStop => this.signalStop.WaitOne(0);

        /// <summary>
        /// Read without the lock, so it is only a snapshot while workers are running.
        /// </summary>
        public int TasksRemains => this.tasksRemains;

        /// <summary>
        /// Get pool for thread
        /// </summary>
        /// <param name="thread">Thread</param>
        /// <returns>CustomThreadPool</returns>
        public static CustomThreadPool GetThreadPoolForThread(Thread thread)
        {
            // The map is filled by CreateAndStartThreads before each thread starts, so a worker
            // can find its pool from its first instruction.
            return threadBindingToThreadPoolDictionary.Find(thread);
        }

        /// <summary>
        /// Add task
        /// </summary>
        public void AddTask(TaskBase task, bool allowFromBackgroundThreads = false)
        {
            // In forced single-thread mode the task runs on the caller's thread and is never
            // queued or counted.
            if (Global.DebugForceSingleThread)
            {
                // execute task right now using main thread
                task.DoInternal();
                return;
            }

            // A call from a non-main thread that is not explicitly allowed is logged as an error
            // and the task runs inline on the caller's thread.
            if (!allowFromBackgroundThreads && !Global.IsMainThread)
            {
                var message = "You can't create background task from non-main thread! Task will be executed right now. Stacktrace: "
                              + Environment.StackTrace;
                Global.Logger.Write(message, LogSeverity.Error);
                task.DoInternal();
                return;
            }

            // Once stop is set, a new task is dropped without being run or aborted.
            if (this.IsProcessingStop)
            {
                return;
            }

            lock (this.tasksSyncRoot)
            {
                // This second check under the lock keeps a task from being queued after a stop
                // that ClearTasks has already drained under the same lock.
                if (this.IsProcessingStop)
                {
                    return;
                }

                this.queuedTasks.Enqueue(task);
                this.tasksRemains++;
            }

            // The permit is released outside the lock, and exactly one is released per enqueued
            // task.
            this.semaphoreJobsCounter.Release(1);
        }

        /// <summary>
        /// Clear list of tasks
        /// </summary>
        public void ClearTasks()
        {
            lock (this.tasksSyncRoot)
            {
                // Queued tasks are aborted and removed here, and the counter drops with each one.
                while (this.queuedTasks.Count > 0)
                {
                    this.queuedTasks.Dequeue().Abort();
                    this.tasksRemains--;
                }

                // Running tasks only get Abort; they stay in the list, and the counter for them
                // drops when their worker's ProcessTask removes them. The permits of drained tasks
                // remain, so a worker may later wake to an empty queue.
                foreach (var task in this.currentProcessingTasks)
                {
                    task.Abort();
                }
            }
        }

        /// <summary>
        /// Warning: Debug only!
        /// Returns current processing tasks list.
        /// </summary>
        public TaskBase[] DebugGetCurrentProcessingTasks()
        {
            lock (this.tasksSyncRoot)
            {
                // A copy is returned so the caller can walk it without holding the lock.
                return this.currentProcessingTasks.ToArray();
            }
        }

        /// <summary>
        /// Warning: Debug only!
        /// Force all threads to abort processing
        /// </summary>
        public void DebugThreadsAbort()
        {
            // Marks the pool disposed and signals stop without touching the threads, so a later
            // Dispose returns at once and workers leave through the stop signal.
            this.isDisposed = true;
            this.signalStop.Set();

            this.ClearTasks();
        }

        /// <summary>
        /// Dispose of all threads
        /// </summary>
        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            Global.Logger.Write($"CustomThreadPool {this.Name} dispose started", LogSeverity.Debug);

            this.isDisposed = true;
            // Stop is set before the threads are handled, so workers blocked in WaitAny return on
            // index 0.
            this.signalStop.Set();

            for (var i = 0; i < this.threads.Length; i++)
            {
                var thread = this.threads[i];
                // Threads are aborted only when the game is quitting; otherwise they finish their
                // current task and exit on the stop signal.
                if (Global.IsQuit)
                {
                    thread.Abort();
                }

                // After this the thread slots are null, so IsOwnsThread no longer matches these
                // threads.
                this.threads[i] = null;
            }

            this.ClearTasks();
            Global.Logger.Write($"CustomThreadPool {this.Name} disposed", LogSeverity.Debug);
        }

        /// <summary>
        /// Waits for the next signal without blocking and processes the next task if any
        /// </summary>
        public bool OnThreadWait()
        {
            // Polls without blocking: index 0 means stop and gives false, index 1 means a permit
            // was taken, and the timeout value means nothing is pending and gives true.
            var signal = WaitHandle.WaitAny(this.waitHandlesStopAndSemaphoreJobsCounter, 0);
            if (signal == 0)
            {
                return false;
            }

            if (signal != 1)
            {
                // unknown signal
                return true;
            }

            if (this.IsProcessingStop)
            {
                return false;
            }

            // process next task
            try
            {
                TaskBase currentTask;

                lock (this.tasksSyncRoot)
                {
                    if (this.IsProcessingStop)
                    {
                        return false;
                    }

                    // As in ThreadCycle, the permit may be one that ClearTasks left behind.
                    if (this.queuedTasks.Count == 0)
                    {
                        return true;
                    }

                    currentTask = this.queuedTasks.Dequeue();
                    // The task is added to the running list in the same locked step as the
                    // dequeue, so ClearTasks always sees it either queued or running.
                    this.currentProcessingTasks.Add(currentTask);
                }

                // Lets a thread that polls the pool run one pending job on itself; a true result
                // means processing may continue.
                this.ProcessTask(ref currentTask);
            }
            catch (Exception ex)
            {
                Global.Logger.WriteException(ex, "Unknown exception on thread wait next task processing");
            }

            return true;
        }

        /// <summary>
        /// Create and start all threads
        /// </summary>
        private void CreateAndStartThreads()
        {
            // Any non-null slot means the threads are already running, so a second start throws.
            foreach (var thread in this.threads)
            {
                if (thread != null)
                {
                    throw new Exception("Already started");
                }
            }

            this.isDisposed = false;
            this.signalStop.Reset();

            var actualThreadsCount = this.ThreadsCountTotal;
            for (var i = 0; i < actualThreadsCount; i++)
            {
                // For example, a pool named Jobs with 4 threads gets thread names from
                // "CustomThreadPool Jobs Thread #1/4" to "#4/4".
                var name = string.Format("CustomThreadPool {0} Thread #{1}/{2}", this.Name, i + 1, actualThreadsCount);
                // Background threads do not keep the process alive, and the invariant culture
                // keeps formatting the same whatever the user's locale.
                var thread = new Thread(this.ThreadCycle)
                                 {
                                     CurrentCulture = CultureInfo.InvariantCulture,
                                     Name = name,
                                     Priority = ThreadPriority.BelowNormal,
                                     IsBackground = true
                                 };

                this.threads[i] = thread;
                threadBindingToThreadPoolDictionary[thread] = this;
                thread.Start();
            }
        }

        /// <summary>
        /// Does this thread pool owns thread
        /// </summary>
        private bool IsOwnsThread(Thread otherThread)
        {
            // A linear scan of the thread array; Post uses it to decide whether to run a callback
            // inline.
            foreach (var thread in this.threads)
            {
                if (thread == otherThread)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Passed by ref so that the finally block sets the caller's variable to null, which sends
        /// ThreadCycle back to waiting and keeps its own finally from handling the task a second
        /// time.
        /// </summary>
        private void ProcessTask(ref TaskBase currentTask)
        {
            try
            {
                currentTask.DoInternal();
            }
            catch (Exception ex)
            {
                // Task exceptions are logged here so the worker thread keeps running.
                Global.Logger.WriteException(ex, "Unknown exception in Custom Thread Pool " + this.Name);
            }
            finally
            {
                lock (this.tasksSyncRoot)
                {
                    // The counter drops only if the task is still listed, so it is never
                    // decremented twice for one task.
                    if (this.currentProcessingTasks.RemoveIfContains(currentTask))
                    {
                        this.tasksRemains--;
                    }

                    // maybe it will help with garbage collector and get a little performance boost :)
                    currentTask = null;
                }
            }
        }

        /// <summary>
        /// Thread cycle function
        /// </summary>
        private void ThreadCycle()
        {
            TaskBase currentTask = null;
            // Installed so that async continuations on this worker are posted back through the
            // pool instead of the default thread pool.
            SynchronizationContext.SetSynchronizationContext(
                new BackgroundThreadsSynchronizationContext(this));

            try
            {
                while (true)
                {
                    if (currentTask == null)
                    {
                        // wait for signals
                        var signal = WaitHandle.WaitAny(this.waitHandlesStopAndSemaphoreJobsCounter);
                        // Blocks until stop or a job permit; stop always wins when both are
                        // signalled.
                        if (signal == 0)
                        {
                            // stop signal
                            return;
                        }

                        // A permit and stop can arrive together, so stop is checked again after a
                        // permit wakes the thread.
                        if (this.IsProcessingStop)
                        {
                            return;
                        }

                        lock (this.tasksSyncRoot)
                        {
                            if (this.IsProcessingStop)
                            {
                                return;
                            }

                            // The queue can be empty here because ClearTasks drains tasks but
                            // leaves their permits; the loop then goes back to waiting.
                            if (this.queuedTasks.Count > 0)
                            {
                                currentTask = this.queuedTasks.Dequeue();
                                this.currentProcessingTasks.Add(currentTask);
                            }
                        }
                    }

                    if (currentTask != null)
                    {
                        this.ProcessTask(ref currentTask);
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadHelperDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Fatal errors are not logged during quit, when aborts and teardown are expected.
                if (!Global.IsQuit)
                {
                    Global.Logger.WriteException(ex, "CustomThreadPool thread fatal exception.");
                }
            }
            finally
            {
                lock (this.tasksSyncRoot)
                {
                    // Handles a task that was taken but not cleared by ProcessTask; the
                    // RemoveIfContains guard keeps the counter from dropping twice.
                    if ((currentTask != null)
                        && this.currentProcessingTasks.RemoveIfContains(currentTask))
                    {
                        this.tasksRemains--;
                    }
                }

                // An ended worker leaves the static map, so neither it nor its pool stays
                // referenced from there.
                threadBindingToThreadPoolDictionary.TryRemove(Thread.CurrentThread, out _);
            }
        }

        /// <summary>
        /// Represents the <see cref="System.Threading.SynchronizationContext"/> for 
        /// the <see cref="CustomThreadPool"/> threads.
        /// </summary>
        private class BackgroundThreadsSynchronizationContext : SynchronizationContext
        {
            #region Private Fields

            private readonly CustomThreadPool customThreadPool;

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="CustomThreadPool.BackgroundThreadsSynchronizationContext"/> class.
            /// </summary>
            public BackgroundThreadsSynchronizationContext(CustomThreadPool customThreadPool)
            {
                this.customThreadPool = customThreadPool;
            }

            #endregion

            #region Public Methods and Operators

            /// <summary>
            /// Dispatches an asynchronous message to the owning thread pool.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                // A callback posted from one of this pool's own threads runs at once and
                // synchronously on that thread.
                if (this.customThreadPool.IsOwnsThread(Thread.CurrentThread))
                {
                    d(state);
                }
                else
                {
                    // Other callers get a queued background task, with background callers allowed
                    // so they avoid AddTask's inline fallback and its error log.
                    var task = new Task(() => d(state), false);
                    this.customThreadPool.AddTask(task, true);
                }
            }

            #endregion
        }
    }
}
