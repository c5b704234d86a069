/*
 * Reads the value that follows a given flag in a launch-argument array.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class LaunchArgsHelper
    {
        #region Public Methods

        /// <summary>
        /// Matching is exact and case-sensitive, and the last occurrence wins: ["-p","1","-p","2"]
        /// gives "2". If the flag is the final element, the result is null even when an earlier
        /// occurrence had a value.
        /// </summary>
        public static string GetArgValue(string argId, string[] args)
        {
            string lastValue = null;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != argId)
                {
                    continue;
                }

                if (i + 1 >= args.Length)
                {
                    return null;
                }

                lastValue = args[i + 1];
            }

            return lastValue;
        }
        #endregion
    }
}
