/*
 * Wraps a Stack<T> so that each push and pop runs under a lock on that stack; the buffer pool
 * keeps one of these per size bucket.
 */
using System.Collections.Generic;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public class ThreadSafeStack<T>
    {
        private readonly Stack<T> stack;

        public ThreadSafeStack(int capacity)
        {
            this.stack = new Stack<T>(capacity);
        }

        /// <summary>
        /// Pop the stack.
        /// Returns default(T) if stack is empty.
        /// </summary>
        public T Pop()
        {
            lock (this.stack)
            {
                if (this.stack.Count > 0)
                {
                    return this.stack.Pop();
                }

                // For reference types this is null, which the buffer pool treats as an empty
                // bucket.
                return default(T);
            }
        }

        public void Push(T item)
        {
            lock (this.stack)
            {
                this.stack.Push(item);
            }
        }

        public override string ToString()
        {
            return $"Thread-safe stack: {this.stack.Count} entries";
        }
    }
}
