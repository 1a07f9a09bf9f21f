/*
 * Turns a threshold rule's type, track, count, seconds and multiplier into validation errors.
 * WhySuricataRefusesToLoad sends a type of exactly "backoff" to ValidateBackoff. Every other type
 * goes to ValidateTimeWindow, including null or text in a different case. Both helpers are
 * iterators, so nothing is checked until the caller enumerates the result. Each helper reports
 * every broken rule instead of stopping at the first.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

public static class SignatureThresholdRules
{
    /// <summary>
    /// This is the only track accepted for backoff. The comparison is ordinal and case-sensitive,
    /// so "By_Flow" is refused.
    /// </summary>
    private const string BackoffTrack = "by_flow";
    private const long MinBackoffCount = 1;
    private const long MaxBackoffCount = 65535;
    private const long MinBackoffMultiplier = 2;
    private const long MaxBackoffMultiplier = 65535;

    public static IEnumerable<ValidationResult> WhySuricataRefusesToLoad(
        string? type,
        string? track,
        in long? count,
        in long? seconds,
        in long? multiplier)
    {
        if (type == "backoff")
            return ValidateBackoff(track, count, seconds, multiplier);

        return ValidateTimeWindow(seconds);
    }

    private static IEnumerable<ValidationResult> ValidateTimeWindow(long? seconds)
    {
        // Only presence is checked here, so zero or negative seconds are accepted.
        if (seconds is null)
        {
            yield return new ValidationResult(
                "Seconds is required when Type is threshold, limit, or both.",
                ["Seconds"]
            );
        }
    }

    private static IEnumerable<ValidationResult> ValidateBackoff(
        string? track,
        long? count,
        long? seconds,
        long? multiplier)
    {
        if (track != BackoffTrack)
        {
            yield return new ValidationResult(
                "Track can only be by_flow when Type is backoff.",
                ["Track"]
            );
        }

        // A null count matches neither bound pattern and passes. A count of 0 or 65536 fails,
        // while 1 and 65535 pass.
        if (count is < MinBackoffCount or > MaxBackoffCount)
        {
            yield return new ValidationResult(
                "Count must be between 1 and 65535 when Type is backoff.",
                ["Count"]
            );
        }

        // Unlike count, a missing multiplier is itself an error. A multiplier of 1 fails the range
        // check and 2 passes.
        if (multiplier is null)
        {
            yield return new ValidationResult(
                "Multiplier is required when Type is backoff.",
                ["Multiplier"]
            );
        }
        else if (multiplier is < MinBackoffMultiplier or > MaxBackoffMultiplier)
        {
            yield return new ValidationResult(
                "Multiplier must be between 2 and 65535 when Type is backoff.",
                ["Multiplier"]
            );
        }

        // Backoff allows no time window, so any seconds value is an error, even 0.
        if (seconds is not null)
        {
            yield return new ValidationResult(
                "Seconds is not allowed when Type is backoff.",
                ["Seconds"]
            );
        }
    }
}
