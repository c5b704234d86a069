/*
 * Appends chat lines to one UTF-8 file per calendar day, named from the game name and the current
 * date. Before each write it builds the file name for the current time, and when that differs from
 * the name stored at open it closes the stream and opens the new day's file. Each line holds the
 * timestamp, the connection address and the message, with no severity tag. A failed write reopens
 * the file and retries once; a failed reopen is reported on the console and through OnFail.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Primitives;

    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class ChatFileLogger : BaseLogger
    {
        public const string DateTimeFormat = "yyyy-MM-dd";

        private static readonly Encoding Encoding = Encoding.UTF8;

        private readonly string logFolder;

        private FileStream logFile;

        /// <summary>
        /// Holds the whole file name produced at the last open, not just the date; comparing whole
        /// names is how a day change is detected.
        /// </summary>
        private string previousDate;

        public ChatFileLogger(string logFolderAbsolutePath, LogSeverity minSeverityToLog = LogSeverity.Info)
        {
            this.logFolder = logFolderAbsolutePath;
            this.minSeverityToLog = minSeverityToLog;
            this.OpenLogFile();
        }

        public event EventHandler OnFail;

        public override void Dispose()
        {
            this.IsDisposed = true;
            // IsDisposed is set first, but this WriteInternal never checks it, so the closing line
            // is still written before the stream is closed.
            this.WriteInternal("Log file closed", DateTime.Now, LogSeverity.Important, "Server");
            this.logFile.Flush();
            this.logFile.Close();
            this.logFile = null;
            GC.SuppressFinalize(this);
        }

        protected override void WriteInternal(
            AutoStringBuilder message,
            DateTime date,
            LogSeverity severity = LogSeverity.Important,
            string networkConnectionAddress = null)
        {
            var newDate = this.CreateLogFileName();
            if (newDate != this.previousDate)
            {
                this.ReconnectLogFile();
            }

            var dateTimeString = date.ToString("d.M.yy HH:mm:ss.ffff");
            var data =
                $"{dateTimeString}: {networkConnectionAddress}: {message}{Environment.NewLine}";
            var dataBytes = Encoding.GetBytes(data);
            // On a write error the stream is rebuilt and the same bytes are written once more; if
            // reopening or that second write fails, the message is dropped.
            try
            {
                this.logFile.Write(dataBytes, 0, dataBytes.Length);
            }
            catch (Exception)
            {
                if (this.ReconnectLogFile())
                {
                    try
                    {
                        this.logFile.Write(dataBytes, 0, dataBytes.Length);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        private string CreateLogFileName()
        {
            return Common.GameInfoProvider.GameName
                   + "_Server_Chat_"
                   + DateTime.Now.ToString(DateTimeFormat)
                   + ".log";
        }

        private void OpenLogFile()
        {
            FileHelper.CreateDirectoryIfNotExists(this.logFolder);

            this.previousDate = this.CreateLogFileName();
            var fileName = Path.Combine(this.logFolder, this.CreateLogFileName());
            // Append mode keeps the earlier lines of the same day, and FileShare.ReadWrite lets
            // other processes read the file while it is open.
            this.logFile = new FileStream(
                fileName,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite,
                512,
                false);
        }

        /// <summary>
        /// Errors from Flush and Close are swallowed so a broken stream cannot block opening a
        /// fresh one; only the reopen decides the result.
        /// </summary>
        private bool ReconnectLogFile()
        {
            try
            {
                this.logFile.Flush();
            }
            catch
            {
                // ignored
            }

            try
            {
                this.logFile.Close();
            }
            catch
            {
                // ignored
            }

            try
            {
                this.OpenLogFile();
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "{0} Unable to open log file: {2}{1}{3}{1}",
                    DateTime.Now,
                    Environment.NewLine,
                    ex.Message,
                    ex.StackTrace);
                this.OnFail?.Invoke(this, EventArgs.Empty);
                return false;
            }

            return true;
        }
    }
}
