/*
 * Ring buffer of fixed capacity: once full, each Add overwrites the oldest entry. All members lock
 * the storage, so writers and readers on different threads see whole entries, and CurrentEntries
 * is a copy that later Adds do not change.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    using System;

    public class CycledArrayStorage<T>
    {
        private readonly T[] entries;

        private readonly object syncRoot = new object();

        private int count;

        /// <summary>
        /// Index where the next entry is written.
        /// </summary>
        private int nextIndex;

        public CycledArrayStorage(uint capacity)
        {
            this.entries = new T[capacity];
        }

        /// <summary>
        /// Number of stored entries, at most the capacity.
        /// </summary>
        public int Count
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.count;
                }
            }
        }

        /// <summary>
        /// Copy of the stored entries, oldest first.
        /// </summary>
        public T[] CurrentEntries
        {
            get
            {
                lock (this.syncRoot)
                {
                    var result = new T[this.count];
                    var oldestIndex = (this.nextIndex - this.count + this.entries.Length) % this.entries.Length;
                    for (var i = 0; i < this.count; i++)
                    {
                        result[i] = this.entries[(oldestIndex + i) % this.entries.Length];
                    }

                    return result;
                }
            }
        }

        public void Add(T entry)
        {
            lock (this.syncRoot)
            {
                this.entries[this.nextIndex] = entry;
                this.nextIndex = (this.nextIndex + 1) % this.entries.Length;
                if (this.count < this.entries.Length)
                {
                    this.count++;
                }
            }
        }

        /// <summary>
        /// Mean of the selected values over the stored entries, or 0 when there are none.
        /// </summary>
        public double CalcMean(Func<T, double> selector)
        {
            lock (this.syncRoot)
            {
                if (this.count == 0)
                {
                    return 0;
                }

                var sum = 0.0;
                for (var i = 0; i < this.count; i++)
                {
                    sum += selector(this.entries[i]);
                }

                return sum / this.count;
            }
        }

        public void Clear()
        {
            lock (this.syncRoot)
            {
                Array.Clear(this.entries, 0, this.entries.Length);
                this.count = 0;
                this.nextIndex = 0;
            }
        }
    }
}
