/*
 * Exception type that TaskBase.DoInternal catches and discards without logging.
 */
namespace BelnoFen.GameEngine.Common.Threading
{
    using System;

    public class ThreadHelperDisposedException : Exception
    {
        public ThreadHelperDisposedException()
        {
        }
    }
}
