namespace BrameRix.Infrastructure.Extensions;

public static class LoggerExtensions
{
    public static void LogTraceIfDebugBuild(this ILogger logger, string message, params object[] args)
    {
#if DEBUG
            logger.LogTrace(message, args);
#endif
    }
}
