/*
 * Writes formatted log lines to a UTF-8 file whose name comes from a caller-supplied format with
 * the open time inserted. The constructor opens the file, which at once writes a line giving the
 * local UTC offset, then starts a thread-pool timer that flushes the stream periodically. Every
 * write uses the shared BaseLogger layout. When a write throws, the stream is closed, a file is
 * opened under a freshly computed name and the formatted line is written once more. Only opening is
 * guarded by the lock.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Primitives;

    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public class FileLogger : BaseLogger
    {
        /// <summary>
        /// Minute precision: a reopen in a later minute gets a new file name, while a reopen in the
        /// same minute appends to the same file.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd_HH-mm";

        private static readonly Encoding Encoding = Encoding.UTF8;

        private readonly bool isInstantFlush;

        private readonly object logFileLock = new object();

        private readonly string logFileNameFormat;

        /// <summary>
        /// Read only in the constructor, so assigning it afterwards does not change the running
        /// timer.
        /// </summary>
        public TimeSpan FlushTimerPeriod = TimeSpan.FromSeconds(30);

        private Timer flushTimer;

        private FileStream logFile;

        public FileLogger(
            string logFolderAbsolutePath,
            string logFileNameFormat,
            bool isInstantFlush = false,
            LogSeverity minSeverityToLog = LogSeverity.Info)
        {
            this.LogFolderAbsolutePath = logFolderAbsolutePath;
            this.logFileNameFormat = logFileNameFormat;

            // all logs will be instantly flushed
            isInstantFlush = true;

            this.isInstantFlush = isInstantFlush;
            this.minSeverityToLog = minSeverityToLog;

            this.OpenLogFile();
            this.flushTimer = new Timer(
                this.FlushFileByTimer,
                null,
                this.FlushTimerPeriod,
                this.FlushTimerPeriod);
        }

        public event EventHandler OnFail;

        public string LogFolderAbsolutePath { get; }

        public override void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // The timer is disposed first so later ticks no longer flush, and the closing line is
            // written before IsDisposed is set because WriteInternal drops everything once that
            // flag is true.
            this.flushTimer.Dispose();
            this.flushTimer = null;
            this.WriteInternal("Log file closed", DateTime.Now);

            this.IsDisposed = true;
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
            if (this.IsDisposed)
            {
                return;
            }

            // WriteDefaultFormat edits the builder in place, so afterwards the caller's message
            // object holds the formatted line.
            this.WriteDefaultFormat(message, severity, date, networkConnectionAddress, isAppendNewLineToEnd: true);
            var data = Encoding.GetBytes(message.ToString());
            try
            {
                this.logFile.Write(data, 0, data.Length);
                if (this.isInstantFlush)
                {
                    this.logFile.Flush();
                }
            }
            catch (Exception)
            {
                // The header line of a file being opened (under the lock) is dropped when it fails;
                // reopening for it would write it, fail and reopen again without end.
                if (!Monitor.IsEntered(this.logFileLock) && this.ReconnectLogFile())
                {
                    // The line formatted above is written once more; if that fails too, it is
                    // dropped.
                    try
                    {
                        this.logFile.Write(data, 0, data.Length);
                        if (this.isInstantFlush)
                        {
                            this.logFile.Flush();
                        }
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
            // The format's {0} receives the current time; for example, "Server_{0}.log" yields
            // Server_, then year-month-day_hour-minute, then .log.
            return string.Format(this.logFileNameFormat, DateTime.Now.ToString(DateTimeFormat));
        }

        private void FlushFileByTimer(object state)
        {
            try
            {
                // The null check covers the time after Dispose clears the field; errors are
                // swallowed because an exception escaping a thread-pool timer callback would end
                // the process.
                this.logFile?.Flush();
            }
            catch
            {
                // ignored
            }
        }

        private void OpenLogFile()
        {
            lock (this.logFileLock)
            {
                FileHelper.CreateDirectoryIfNotExists(this.LogFolderAbsolutePath);

                var fileName = Path.Combine(this.LogFolderAbsolutePath, this.CreateLogFileName());
                this.logFile = new FileStream(
                    fileName,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite,
                    512,
                    false);
                var now = DateTime.Now;
                // Every newly opened file, including one reopened after a failure, starts with
                // this header line giving the local offset from UTC, unless writing it fails.
                this.WriteInternal(
                    new AutoStringBuilder("Log file opened. Time UTC offset is: ")
                        .Append(TimeZone.CurrentTimeZone.GetUtcOffset(now).ToString()),
                    now);
            }
        }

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
                // Exceptions from subscribers are swallowed so they do not escape into the logging
                // call that triggered the reopen.
                try
                {
                    this.OnFail?.Invoke(this, EventArgs.Empty);
                }
                catch
                {
                    // ignored
                }

                return false;
            }

            return true;
        }
    }
}
