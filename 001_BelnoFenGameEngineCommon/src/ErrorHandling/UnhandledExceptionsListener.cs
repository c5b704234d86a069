/*
 * Logs unhandled exceptions of the current AppDomain and, when the runtime reports that the
 * process is terminating, runs a crash callback, disposes the logger and exits with code -1. Init
 * must run once to subscribe the handler and store the callback, and a second call throws. Handle
 * can also be called directly.
 */
using System;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.GameEngine.Common.Primitives;

namespace BelnoFen.GameEngine.Common.ErrorHandling
{
    public static class UnhandledExceptionsListener
    {
        /// <summary>
        /// Set on the first Init call and never cleared, so the handler is subscribed only once.
        /// </summary>
        private static bool isInitialized;

        private static Action<string, Exception> onErrorExit;

        public static bool IsTerminating { get; private set; }

        public static void Handle(bool isTerminating, object exceptionObject)
        {
            // After the first terminating exception every later call returns at once, including
            // calls raised from inside the crash callback.
            if (IsTerminating)
            {
                // should not enter handler as process is already terminating
                return;
            }

            var exception = exceptionObject as Exception;

            var message =
                new AutoStringBuilder($"CRITICAL ERROR at {AppDomain.CurrentDomain.FriendlyName}! "
                                      + "Unhandled exception. ")
                    .Append(isTerminating ? "Terminating process!" : string.Empty);

            // Objects that are not Exception instances are appended to the message as text.
            if (exception != null)
            {
                Global.Logger.WriteException(exception, message);
            }
            else
            {
                Global.Logger.Write(
                    message + Environment.NewLine + "Unknown exception object " + exceptionObject,
                    LogSeverity.Error,
                    null,
                    true);
            }

            if (isTerminating)
            {
                // The flag is set before the callback so reentry is blocked, and callback failures
                // are swallowed so the logger is still disposed and the process still exits.
                IsTerminating = true;
                try
                {
                    var exceptionMessage = exception != null
                                               ? LoggerHelper.GetExceptionString(exception)
                                               : exceptionObject.ToString();
                    // The callback gets the logger's formatted exception text, or the raw object's
                    // text, plus the exception, which is null for non-Exception objects.
                    onErrorExit?.Invoke(exceptionMessage, exception);
                }
                catch
                {
                    // ignored
                }

                Global.Logger.Dispose();
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// This action is used to finalize the launch from critical error, for example the notification of users
        /// that the game has crashed.
        /// </summary>
        public static void Init(Action<string, Exception> onErrorExit)
        {
            if (isInitialized)
            {
                throw new Exception("Already initialized " + typeof(UnhandledExceptionsListener));
            }

            isInitialized = true;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledExceptionHandler;
            UnhandledExceptionsListener.onErrorExit = onErrorExit;
        }

        private static void CurrentDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Handle(e.IsTerminating, e.ExceptionObject);
        }
    }
}
