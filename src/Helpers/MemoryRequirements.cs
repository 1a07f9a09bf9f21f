/*
 * Compares a host's memory figures, in megabytes, against fixed thresholds and logs a warning for
 * each one that falls short.
 */
using Microsoft.Extensions.Logging;

namespace BrameRix.Helpers;

public static class MemoryRequirements
{
    public const int RecommendedTotalGb = 4;
    /// <summary>
    /// The total check uses 3328 MB, which is 3.25 GB, rather than 4 × 1024. RecommendedTotalGb is
    /// used only in the warning text.
    /// </summary>
    public const int MinimumReportedTotalMb = 3328;
    public const int MinimumAvailableMb = 2048;

    public static bool IsTotalBelowRecommended(MemoryMetrics metrics) =>
        metrics.Total < MinimumReportedTotalMb;

    public static bool IsAvailableMemoryLow(MemoryMetrics metrics) =>
        metrics.Available < MinimumAvailableMb;

    public static void LogStartupWarnings(MemoryMetrics metrics, ILogger logger)
    {
        if (IsTotalBelowRecommended(metrics))
        {
            logger.LogWarning(
                "Available Memory is less than {RecommendedGb}GB, BrameRix will still work, however it is highly recommended to allocate more memory to BrameRix host, especially if you are managing many IDS Hosts with thousands of IDS Rules/Indicators.",
                RecommendedTotalGb);
        }

        // The two checks are independent, so a host can log both warnings.
        if (IsAvailableMemoryLow(metrics))
        {
            logger.LogWarning(
                "Available Free Memory is low, BrameRix will still work, however it is highly recommended to allocate more memory to BrameRix host, especially if you are managing many IDS Hosts with thousands of IDS Rules/Indicators.");
        }
    }
}
