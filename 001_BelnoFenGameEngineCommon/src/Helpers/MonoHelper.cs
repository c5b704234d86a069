/*
 * Reports, once per process, whether the code runs on the Mono runtime.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;

    public static class MonoHelper
    {
        #region Static Fields

        private static bool? isMono;

        #endregion

        #region Public Properties

        public static Boolean IsMono
        {
            get
            {
                if (isMono.HasValue)
                {
                    return isMono.Value;
                }

                // Mono defines the type Mono.Runtime. The result is cached without a lock, so
                // concurrent first reads simply compute the same value.
                isMono = Type.GetType("Mono.Runtime") != null;
                return isMono.Value;
            }
        }

        #endregion
    }
}
