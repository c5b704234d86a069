/*
 * Severity levels of log messages. The values are ordered from the least to the most important, so
 * loggers filter with >= and <=. The extra names are aliases of the level of the same meaning, so
 * switches over the distinct levels stay valid.
 */
namespace BelnoFen.GameEngine.Common.Logging
{
    public enum LogSeverity : byte
    {
        Debug = 0,

        Verbose = Debug,

        Developer = 1,

        Dev = Developer,

        Info = 2,

        Log = Info,

        Information = Info,

        Informational = Info,

        Important = 3,

        Warning = 4,

        Error = 5
    }
}
