/*
 * Splits a list into contiguous index ranges, runs each range as a thread-pool work item and
 * blocks the caller until every range has finished. Each work item signals its own
 * ManualResetEvent when done, and the caller waits on all of them together before closing them.
 * Exceptions from the action are logged per item and never reach the caller, so one failing item
 * does not stop the others.
 */
namespace BelnoFen.GameEngine.Common.Paralell
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;

    public static class AtomicParallel
    {
        public static void ForEach<TSource>(
            IList<TSource> array,
            Action<int, TSource> action,
            int? desirableThreadsCount = null)
        {
            int numberOfItems = array.Count;
            if (numberOfItems == 0)
            {
                return;
            }

            // default to number of processors cores
            int threadsCount = desirableThreadsCount ?? 0;
            if ((threadsCount == 0)
                || (threadsCount > Global.ProcessorsCount))
            {
                threadsCount = Global.ProcessorsCount;
            }

            // The first pass of the loop undoes this increment; the loop then lowers the count
            // until every thread gets at least one item. For 3 items and 8 cores it goes 8, 7 and
            // so on down to 3, giving one item per thread.
            threadsCount++;

            int itemsPerThread;
            do
            {
                threadsCount--; // process only with worker threads
                itemsPerThread = numberOfItems / threadsCount;
            }
            while (itemsPerThread < 1);

            // Items left over by the integer division go to the last thread. For 10 items on 4
            // threads, each thread gets 2 and the last gets 2 more, covering indices 6 to 9.
            int remainingItems = numberOfItems - (itemsPerThread * threadsCount);

            var threadHandles = new WaitHandle[threadsCount]; // Thread array for threads    
            for (int threadIndex = 0; threadIndex < threadsCount; threadIndex++)
            {
                // create a new event to indicate the thread ended
                var threadResetEvent = new ManualResetEvent(false);
                threadHandles[threadIndex] = threadResetEvent;
                var itemsToProcessCount = itemsPerThread;
                if (threadIndex == (threadsCount - 1))
                {
                    // add remainingItems to last thread
                    itemsToProcessCount += remainingItems;
                }

                // These locals are declared inside the loop so each queued lambda captures its own
                // range and event, not the values of the final iteration.
                var skipCount = threadIndex * itemsPerThread;

                Action<int, TSource> actionInternal = (index, obj) =>
                    {
                        // The culture is set to invariant for each item, so formatting inside the
                        // action does not depend on the pool thread's culture.
                        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                        try
                        {
                            action(index, obj);
                        }
                        catch (Exception ex)
                        {
                            var message =
                                $"Error on parallel execution at action {action} on element index={index} object={obj}";
                            Global.Logger.WriteException(ex, message);
                        }
                    };

                ThreadPool.QueueUserWorkItem(
                    o =>
                    StartForeach(array, skipCount, itemsToProcessCount, actionInternal, threadResetEvent));
            }

            WaitHandle.WaitAll(threadHandles);
            foreach (var handle in threadHandles)
            {
                handle.Close();
            }
        }

        private static void StartForeach<TSource>(
            IList<TSource> itemsToProcess,
            int skipCount,
            int itemsToProcessCount,
            Action<int, TSource> action,
            ManualResetEvent manualResetEvent)
        {
            try
            {
                var itemMaxIndex = skipCount + itemsToProcessCount;
                for (int index = skipCount; index < itemMaxIndex; index++)
                {
                    var item = itemsToProcess[index];
                    try
                    {
                        action(index, item);
                    }
                    catch (Exception ex)
                    {
                        Global.Logger.WriteException(ex, "Error in background processing");
                    }
                }
            }
            catch (Exception ex)
            {
                // The per-item catch already handles errors from the action; this outer one covers
                // failures in the loop itself, such as an index past the end of a list that
                // shrank.
                Global.Logger.WriteException(ex, "Error in background processing");
            }
            finally
            {
                manualResetEvent.Set();
            }
        }
    }
}
