/*
 * Turns exceptions and stack traces into readable text for the loggers. GetExceptionString walks
 * the inner-exception chain and writes each exception's type and message followed by its stack
 * trace. The stack trace writer skips its own frames, frames without a method (Mono gives some),
 * and any frame from a type whose full name contains Logger, so traces point at the code that did
 * the logging.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Text;

    /// <summary>
    ///     Helper class for the loggers.
    /// </summary>
    public static class LoggerHelper
    {
        /// <summary>
        /// Writes a new line, then text such as Exception "System.InvalidOperationException":
        /// followed by the message.
        /// </summary>
        public static void AppendExceptionInfoToMessage(StringBuilder stringBuilder, Exception exception)
        {
            stringBuilder.AppendLine();
            stringBuilder.Append("Exception \"");
            stringBuilder.Append(exception.GetType().FullName);
            stringBuilder.Append("\": ");
            stringBuilder.Append(exception.Message);
        }

        /// <summary>
        ///     Appends the stack trace to the error message.
        /// </summary>
        public static void AppendStackTraceToMessage(
            StringBuilder stringBuilder,
            StackTrace stackTrace = null,
            Func<StackFrame, bool> stackTraceFrameFilterFunc = null)
        {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(
                "   _____________________________________stack trace_____________________________________");
            stringBuilder.AppendLine();
            StackFrame[] frames;
            var startFrame = 0;
            // With no trace given, the current stack is captured with file info; frame 0 is this
            // method and frame 1 is its caller, hence starting at 2.
            if (stackTrace == null)
            {
                // we skip the top 2 frames
                stackTrace = new StackTrace(true);
                frames = stackTrace.GetFrames();
                startFrame = 2;
            }
            else
            {
                // An exception that was never thrown has no frames, for which .NET Framework gives
                // null.
                frames = stackTrace.GetFrames() ?? new StackFrame[0];
            }

            for (var i = startFrame; i < frames.Length; i++)
            {
                var frame = frames[i];
                // A filter that returns false drops that frame.
                if (stackTraceFrameFilterFunc != null && !stackTraceFrameFilterFunc(frame))
                {
                    continue;
                }

                var method = frame.GetMethod();
                // Mono gives some frames no method, such as those of I/O calls.
                if (method == null)
                {
                    continue;
                }

                var methodDeclaringType = method.DeclaringType;

                // we don't log yet more frames about logging
                if (methodDeclaringType != null)
                {
                    // An ordinal, case-sensitive match on the full name, so any type whose
                    // namespace or name contains Logger is left out, this helper included.
                    if (methodDeclaringType.FullName.IndexOf("Logger", StringComparison.Ordinal) >= 0)
                    {
                        continue;
                    }
                }

                stringBuilder.Append("   ");
                stringBuilder.Append("at ");
                if (methodDeclaringType == null)
                {
                    stringBuilder.Append(method);
                }
                else
                {
                    stringBuilder.Append(methodDeclaringType.Name);
                    stringBuilder.Append(".");
                    stringBuilder.Append(method.Name);
                    stringBuilder.Append("(");
                    var isAfterFirstParameter = false;
                    foreach (var param in method.GetParameters())
                    {
                        if (isAfterFirstParameter)
                        {
                            stringBuilder.Append(", ");
                        }

                        isAfterFirstParameter = true;
                        // Parameter names are listed, not values; the type name stands in when a
                        // name is missing.
                        stringBuilder.Append(string.IsNullOrEmpty(param.Name) ? param.ParameterType.Name : param.Name);
                    }

                    stringBuilder.Append(")");
                }

                var fileName = frame.GetFileName();
                // File and line are known only when symbol files are available; otherwise the
                // frame gets just the method line.
                if (fileName != null)
                {
                    stringBuilder.AppendLine();
                    stringBuilder.Append("   ");
                    stringBuilder.Append("   (file: ");
                    stringBuilder.Append(fileName);
                    var line = frame.GetFileLineNumber();
                    // A line number of 0 means unknown, so it is left out.
                    if (line > 0)
                    {
                        stringBuilder.Append(" line: ");
                        stringBuilder.Append(line);
                    }

                    stringBuilder.AppendLine(")");
                }
                else
                {
                    stringBuilder.AppendLine();
                }
            }

            stringBuilder.AppendLine(
                "   _____________________________________________________________________________________");
        }

        /// <summary>
        ///     Gets an exception string with stack trace.
        /// </summary>
        public static string GetExceptionString(Exception ex)
        {
            // A null exception yields a placeholder string instead of throwing.
            if (ex == null)
            {
                return "<No exception provided>";
            }

            var stringBuilder = new StringBuilder(255);
            // A single exception gets one block; the loop below would give the same output for it.
            if (ex.InnerException == null)
            {
                AppendExceptionInfoToMessage(stringBuilder, ex);
                AppendStackTraceToMessage(stringBuilder, new StackTrace(ex, true));
                return stringBuilder.ToString();
            }

            var counter = 0;
            while (true)
            {
                // Each exception after the first is headed Inner exception:, so a two-level chain
                // gives the outer block, a blank line, then Inner exception: and the inner block.
                if (counter > 0)
                {
                    stringBuilder.AppendLine();
                    stringBuilder.Append("Inner exception: ");
                }

                AppendExceptionInfoToMessage(stringBuilder, ex);
                AppendStackTraceToMessage(stringBuilder, new StackTrace(ex, true));

                ex = ex.InnerException;
                if (ex == null)
                {
                    break;
                }

                stringBuilder.AppendLine();
                counter++;
            }

            return stringBuilder.ToString();
        }
    }
}
