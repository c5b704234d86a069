/*
 * Sets up the WPF application when it starts. Uncaught dispatcher exceptions are routed to a
 * handler, and the dynamic data path is set to the process working directory. Config key enum
 * types are registered, settings are loaded, and the UI thread is switched to the invariant
 * culture. Every uncaught exception is marked handled. One specific COM error code is silently
 * ignored; any other shows a message box and shuts the app down.
 */
namespace BelnoFen.ModsLocalizationUtility
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.ModsLocalizationUtility.Config;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            this.DispatcherUnhandledException += this.AppDispatcherUnhandledException;

            // Taken from the working directory, so the path depends on where the app is launched
            // from, not where the executable lives.
            Constants.DataPathDynamicAbsolute = Environment.CurrentDirectory;
            GlobalUtility.Config.SetupSettingsEnumTypes(typeof(ConfigKeys));
            GlobalUtility.Config.LoadSettings();

            // set culture of UI thread to invarint culture; it will help with localization
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        private void AppDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF from ending the process on its own; whether
            // to shut down is decided below.
            e.Handled = true;

            var comException = e.Exception as System.Runtime.InteropServices.COMException;
            // Only this exact COM error code is swallowed, and the app keeps running.
            if (comException != null && comException.ErrorCode == -2147221040)
            {
                // expected exception e.Exception.InnerException.InnerException {System.Runtime.InteropServices.COMException (0x8001010E): Message filter indicated that the application is busy
            }
            else
            {
                // Any other exception is shown with its full logged text before the application
                // closes.
                MessageBox.Show("Unhandled exception: " + LoggerHelper.GetExceptionString(e.Exception), "Fatal Error", MessageBoxButton.OK);
                this.Shutdown();
            }
        }
    }
}
