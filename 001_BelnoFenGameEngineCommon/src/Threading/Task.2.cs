/*
 * Wraps a Func<T> as a TaskBase. Do stores the function's return value, and readers either block
 * until the task ends or wait with a timeout and fall back to a default value.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;

    public class Task<T> : TaskBase
    {
        #region Fields

        private readonly Func<T> function;
        private T result;

        #endregion

        #region Constructors and Destructors

        public Task(Func<T> function, bool isMainThreadTask)
            : base(isMainThreadTask)
        {
            this.function = function;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// If the task has not ended, this blocks through Wait and then returns the stored value.
        /// </summary>
        public T Result
        {
            get
            {
                if (!this.HasEnded)
                {
                    this.Wait();
                }

                return this.result;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Suspend current thread until task is complete
        /// </summary>
        /// <returns>Task result</returns>
        public T Await()
        {
            return this.Result;
        }

        /// <summary>
        /// Same as the overload below, with default(TResult) as the fallback, for example 0 for
        /// int.
        /// </summary>
        public override TResult WaitForSeconds<TResult>(float seconds)
        {
            return this.WaitForSeconds<TResult>(seconds, default(TResult));
        }

        public override TResult WaitForSeconds<TResult>(float seconds, TResult defaultReturnValue)
        {
            // Waits for at most the given number of seconds, and only if the task has not already
            // ended.
            if (!this.HasEnded)
            {
                this.WaitForSeconds(seconds);
            }

            // TResult must be the runtime type of T, because the value is cast through object; for
            // example, with T as int and TResult as int, a finished result of 5 returns 5.
            if (this.IsSucceeded)
            {
                // task completed - return result
                return (TResult)(object)this.result;
            }

            // task is in progress or not completed - return default result
            return defaultReturnValue;
        }

        #endregion

        #region Methods

        protected override void Do()
        {
            this.result = this.function();
        }

        #endregion
    }
}
