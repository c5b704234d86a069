/*
 * Detects whether the process has a console, and blocks on a key press before exit.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Runtime.InteropServices;

    public static class ConsoleHelper
    {
        #region Static Methods

        public static bool IsConsolePresent
        {
            get
            {
                // Outside Mono, the Win32 GetConsoleWindow call answers directly, and a zero
                // handle means no console window. Under Mono, a Console.Title read that throws is
                // taken as no console.
                if (!MonoHelper.IsMono)
                {
                    return GetConsoleWindow() != IntPtr.Zero;
                }

                try
                {
                    var title = Console.Title;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        #endregion

        #region Public Methods

        public static void AwaitForConsoleReadKey(bool isStopConsoleListener = true)
        {
            try
            {
                Global.Logger.Write("Press any key to exit");
            }
            catch
            {
                // If logging itself throws, the prompt is written straight to the console.
                Console.WriteLine("Press any key to exit");
            }

            if (isStopConsoleListener)
            {
                // The console listener is stopped first unless the caller passes false; ReadKey
                // with intercept set does not echo the pressed key.
                Global.ConsoleListener?.Stop();
            }

            Console.ReadKey(intercept: true);
        }

        #endregion
    }
}
