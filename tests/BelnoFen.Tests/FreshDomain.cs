using System;

namespace BelnoFen.Tests
{
    /// <summary>
    /// Runs a test body in a new AppDomain, where the library's Global starts afresh on the calling
    /// thread: that thread is the main thread there, and what the body sets for good (the quit flag,
    /// the crash listener) does not reach the other tests. The body hands its findings back through
    /// AppDomain.CurrentDomain.SetData("result", ...).
    /// </summary>
    internal static class FreshDomain
    {
        public static object Run(CrossAppDomainDelegate body)
        {
            var domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(body);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
