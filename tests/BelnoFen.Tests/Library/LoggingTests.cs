/*
 * Exercises the engine's loggers: the file logger's line format and severity filter, recovery of
 * the file and chat loggers when writes fail on a full disk, the list logger's bounded history and
 * event, the async, combining and appending wrappers, the start-up logger, exception text, trace
 * output and the unhandled-exception listener. The full-disk test runs each logger's work through
 * EndsOnAFullDisk. That helper holds the target file at the file system's size limit and empties
 * it after two seconds, so a stuck writer can finish. The crash test hands RaiseUnhandledException
 * to FreshDomain.Run and compares the result with three flags that the method joins into a string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.ErrorHandling;
using BelnoFen.GameEngine.Common.Logging;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class LoggingTests
    {
        [Fact]
        public void FileLoggerWritesDatedLinesWithSeverityFromItsMinimumUp()
        {
            // A unique folder per run keeps runs from sharing files; the "N" format gives 32 hex
            // digits with no hyphens.
            var folder = Path.Combine(Path.GetTempPath(), "belnofen_logs_" + Guid.NewGuid().ToString("N"));
            string[] lines;
            // The name is a pattern. The lookup below uses the wildcard Server_*.log with Single,
            // so the logger must have made exactly one file.
            using (var logger = new FileLogger(folder, "Server_{0}.log", minSeverityToLog: LogSeverity.Info))
            {
                // Debug is below the Info minimum, so this line must not reach the file; the Error
                // line is followed by stack trace text.
                logger.Write("hidden debug", LogSeverity.Debug);
                logger.Write("hello", LogSeverity.Info);
                logger.Write("broken", LogSeverity.Error);
            }

            // The file is read only after the using block has disposed the logger, so the closing
            // line is written and the handle is released. The folder is deleted even if the read
            // fails.
            try
            {
                lines = File.ReadAllLines(Directory.GetFiles(folder, "Server_*.log").Single());
            }
            finally
            {
                Directory.Delete(folder, true);
            }

            // The format is a date with one- or two-digit day and month and a two-digit year, then
            // a time with four fractional digits, then a bracketed three-letter tag. The opened
            // and closed lines carry IMP and appear although the minimum is Info.
            Assert.Matches(@"^\d{1,2}\.\d{1,2}\.\d\d \d\d:\d\d:\d\d\.\d{4} \[IMP\] Log file opened", lines[0]);
            Assert.Matches(@"^\d{1,2}\.\d{1,2}\.\d\d \d\d:\d\d:\d\d\.\d{4} \[INF\] hello$", lines[1]);
            Assert.EndsWith("[ERR] broken", lines[2]);
            // The error entry spans more than one line, and the one after it holds the stack trace
            // text.
            Assert.Contains("stack trace", lines[3]);
            Assert.DoesNotContain(lines, l => l.Contains("hidden debug"));
            Assert.EndsWith("[IMP] Log file closed", lines.Last());
        }

        [Fact]
        public void FileLoggersDropALineTheFullDiskStillRefusesAfterReopening()
        {
            using (var folder = new TempFolder())
            {
                var chatPath = folder[
                    GameInfoProvider.GameName + "_Server_Chat_" + DateTime.Now.ToString(ChatFileLogger.DateTimeFormat) + ".log"];
                // Longer than the stream's buffer, so it goes to the disk at once.
                var line = new string('x', 600);
                ChatFileLogger chat = null;
                // chat is assigned inside the lambda so the same instance can be used once the
                // body returns. True means the write ended within two seconds while the file still
                // refused every write, so the logger gave up on the line.
                Assert.True(EndsOnAFullDisk(chatPath, () => (chat = new ChatFileLogger(folder.Root)).Write(line)));
                // Once the disk has room, a failing write reopens the file and the line goes in.
                chat.Write("after " + line);
                // Dispose closes the file before ReadAllText reads it.
                chat.Dispose();
                Assert.Contains("after", File.ReadAllText(chatPath));

                // The file logger's reopen writes a header line, which fails as well.
                FileLogger logger = null;
                // The same check for FileLogger, on a file named without a pattern.
                Assert.True(
                    EndsOnAFullDisk(folder["server.log"], () => (logger = new FileLogger(folder.Root, "server.log")).Write(line)));
                // After the full disk has been emptied, this write must land in the file.
                logger.Write("after " + line);
                logger.Dispose();
                Assert.Contains("after", File.ReadAllText(folder["server.log"]));
            }
        }

        [Fact]
        public void ListLoggerKeepsTheLastEntriesAndRaisesNewLogEntry()
        {
            var logger = new ListLogger(LogSeverity.Info);
            // Counts NewLogEntry raises; the filtered Debug write must not raise it.
            var raised = 0;
            logger.NewLogEntry += entry => raised++;
            logger.Write("dropped", LogSeverity.Debug);
            // 1501 Info entries, numbered 0 to 1500, go into a list that keeps 1500: entry 0 is
            // pushed out, so the first kept is "entry 1" and the last is "entry 1500". The event
            // still fires for all 1501.
            for (var i = 0; i < 1501; i++)
            {
                logger.Write("entry " + i, LogSeverity.Info);
            }

            Assert.Equal(1501, raised);
            Assert.Equal(1500, logger.Log.Count());
            Assert.Equal("entry 1", logger.Log.First().Message);
            Assert.Equal("entry 1500", logger.Log.Last().Message);
        }

        [Fact]
        public void WrappersPassEntriesOn()
        {
            var first = new ListLogger(LogSeverity.Info);
            var second = new ListLogger(LogSeverity.Info);
            // Async wrapper over a combining wrapper that fans out to first and, through a wrapper
            // that prefixes "[net] ", to second; isDisposeLoggers makes disposing it reach the
            // inner loggers.
            var async = new AsyncLoggerWrapper(
                new CombiningLoggerWrapper(
                    new ILogger[] { first, new AppendingLoggerWrapper(second, "[net] ") },
                    isDisposeLoggers: true));
            async.MinSeverityToLog = LogSeverity.Info;
            async.Write("skipped", LogSeverity.Debug);
            async.Write("hello", LogSeverity.Warning);
            async.WriteException(new InvalidOperationException("boom"), "failed");
            // The asserts run after Dispose, so Dispose must have passed on every entry the async
            // wrapper had queued.
            async.Dispose();

            // An exception entry's message is "failed" followed by the exception text on further
            // lines. Splitting on CR and LF and keeping the first piece leaves just "failed".
            Assert.Equal(new[] { "hello", "failed" }, first.Log.Select(e => e.Message.Split('\r', '\n')[0]).ToArray());
            Assert.Equal("[net] hello", second.Log.First().Message);
            Assert.Contains("boom", second.Log.Last().Message);
            // Find looks through the nested wrappers and returns first, which comes before the
            // appending wrapper in the array.
            Assert.Same(first, async.Find<ListLogger>());
        }

        [Fact]
        public void StartupLoggerKeepsEverythingInOrder()
        {
            // The minimum is Error, yet the Debug entry below is kept: the start-up logger records
            // every entry in order.
            var logger = new StartupLogger { MinSeverityToLog = LogSeverity.Error };
            logger.Write("starting", LogSeverity.Debug);
            logger.WriteException(new InvalidOperationException("boom"), "failed");

            Assert.Equal(new[] { LogSeverity.Debug, LogSeverity.Error }, logger.Log.Select(e => e.Severity).ToArray());
            // The exception entry has Error severity and a message made of the text, a newline,
            // and the exception with its type name in quotes.
            Assert.StartsWith("failed" + Environment.NewLine, logger.Log[1].Message);
            Assert.Contains("\"System.InvalidOperationException\": boom", logger.Log[1].Message);
        }

        [Fact]
        public void ExceptionTextNamesEachExceptionOfTheChain()
        {
            Exception thrown;
            // Throwing and catching gives the exception a stack trace that names this test method,
            // which the regex checks for.
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            var text = LoggerHelper.GetExceptionString(thrown);
            // (?s) lets . span the newlines between the outer exception, its stack trace and the
            // "Inner exception:" section.
            Assert.Matches(
                "(?s)Exception \"System.InvalidOperationException\": outer.*stack trace.*ExceptionTextNamesEachExceptionOfTheChain"
                + ".*Inner exception: \\r?\\nException \"System.ArgumentException\": inner",
                text);
            Assert.Equal("<No exception provided>", LoggerHelper.GetExceptionString(null));
        }

        [Fact]
        public void DebugOutputLoggerWritesToTheTraceListeners()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            // The logger's output reaches Trace.Listeners, so a listener over a StringWriter
            // captures it. It is removed in finally so later tests do not write into it.
            Trace.Listeners.Add(listener);
            try
            {
                new DebugOutputLogger().Write("to the debugger", LogSeverity.Warning);
                // Flush pushes the listener's buffered text into output before it is read.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Only a time with four fractional digits is required before the tag, not a date.
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{4} \[WRN\] to the debugger", output.ToString());
        }

        [Fact]
        public void CrashListenerLogsAnUnhandledException()
        {
            // The three flags mean that the error was logged, that the exit callback given to Init
            // was not called for this non-terminating event, and that a second Init threw.
            Assert.Equal("True False True", FreshDomain.Run(RaiseUnhandledException));
        }

        /// <summary>
        /// Runs the body on a thread with a deep stack while the file at path stands at the file
        /// system's size limit: it opens for appending, but every write to it fails, as on a full
        /// disk. Tells whether the body ended within two seconds; if not, the file is emptied, so that
        /// a stream opened on it anew takes writes and the body unwinds.
        /// </summary>
        private static bool EndsOnAFullDisk(string path, Action body)
        {
            // OpenOrCreate makes the file if it is missing. FileShare.ReadWrite lets the logger
            // open the same file while this stream holds it.
            using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                try
                {
                    // If the full 64-bit length is refused, the fallback below uses the largest
                    // length the existing comment gives for ext4.
                    file.SetLength(long.MaxValue);
                }
                catch (IOException)
                {
                    // ext4 with 4 KB blocks
                    file.SetLength((1L << 44) - 4096);
                }

                // The body runs on another thread, so its exception is caught there and asserted
                // null afterwards: the logger must not let the I/O failure escape.
                Exception failure = null;
                // 256 << 20 gives a stack of 268,435,456 bytes (256 MiB).
                var thread = new Thread(
                    () =>
                    {
                        try
                        {
                            body();
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                    },
                    256 << 20);
                thread.Start();
                // Waits at most 2000 ms; false means the body was still running.
                var ended = thread.Join(2000);
                // Emptying the file lets a stream opened on it anew take writes, so a body that
                // was still going can end and the unbounded Join below returns.
                file.SetLength(0);
                thread.Join();
                Assert.Null(failure);
                return ended;
            }
        }

        private static void RaiseUnhandledException()
        {
            // The listener logs through Global.Logger, so a list logger there makes its output
            // checkable.
            var log = new ListLogger();
            Global.Logger = log;
            var exitCalled = false;
            // The callback only records that it was called.
            UnhandledExceptionsListener.Init((text, ex) => exitCalled = true);

            // Raised the way the runtime raises it for an exception no code caught; terminating is
            // false here, or the process would exit.
            var domain = AppDomain.CurrentDomain;
            // Reads AppDomain's single non-public instance field of type
            // UnhandledExceptionEventHandler, which holds the subscribed handlers, and invokes it
            // directly. Single throws if there is not exactly one such field.
            var handlers = (UnhandledExceptionEventHandler)typeof(AppDomain)
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(f => f.FieldType == typeof(UnhandledExceptionEventHandler))
                .GetValue(domain);
            handlers(domain, new UnhandledExceptionEventArgs(new InvalidOperationException("lost"), false));

            // The entry must have Error severity, contain "CRITICAL ERROR", and name the
            // exception's type in quotes with its message.
            var logged = log.Log.Any(
                e => e.Severity == LogSeverity.Error && e.Message.Contains("CRITICAL ERROR")
                     && e.Message.Contains("\"System.InvalidOperationException\": lost"));
            var initTwiceThrows = false;
            // Any exception from the second Init counts as the expected refusal.
            try
            {
                UnhandledExceptionsListener.Init(null);
            }
            catch (Exception)
            {
                initTwiceThrows = true;
            }

            // The three booleans joined with spaces, e.g. "True False True".
            AppDomain.CurrentDomain.SetData("result", logged + " " + exitCalled + " " + initTwiceThrows);
        }
    }
}
