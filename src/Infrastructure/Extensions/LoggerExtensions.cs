/*
 * Writes Trace messages only in DEBUG builds. The IsEnabled check skips the LogTrace call when
 * Trace is off, and because the whole call is dropped in other builds, its arguments are not
 * evaluated there either.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace BrameRix.Infrastructure.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// Logs a message at Trace level, but only in DEBUG builds.
    /// Zero overhead in Release builds (call is completely removed).
    /// </summary>
    [Conditional("DEBUG")]
    public static void LogTraceIfDebugBuild(
        this ILogger logger,
        string message,
        params object[] args)
    {
        // This check is still performed only at runtime in Debug builds
        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace(message, args);
        }
    }
}
