/*
 * Wraps an Action as a TaskBase that returns no result. The base class runs Do, and
 * isMainThreadTask is passed to it unchanged.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;

    public class Task : TaskBase
    {
        #region Fields

        private readonly Action action;

        #endregion

        #region Constructors and Destructors

        public Task(Action action, bool isMainThreadTask)
            : base(isMainThreadTask)
        {
            this.action = action;
        }

        #endregion

        protected override void Do()
        {
            this.action();
        }
    }
}
