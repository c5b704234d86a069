/*
 * Records one thread as the main thread and checks the current thread against it. SetMainThread
 * must run before IsMainThread or ValidateIsMainThread is used, or both throw.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;
    using System.Threading;

    public static class ThreadValidation
    {
        /// <summary>
        ///     This thread will be treated as a main thread.
        /// </summary>
        private static Thread mainThread;

        public static bool IsMainThread
        {
            get
            {
                if (mainThread == null)
                {
                    throw new Exception("The main thread is not set.");
                }

                // This is a reference comparison, so only that exact Thread object counts.
                return Thread.CurrentThread == mainThread;
            }
        }

        public static void SetMainThread(Thread thread)
        {
            mainThread = thread;
        }

        public static void ValidateIsMainThread()
        {
            if (!IsMainThread)
            {
                throw new Exception("Thread access violation - method called not from the main thread.");
            }
        }
    }
}
