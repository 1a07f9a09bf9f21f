/*
 * Reads two environment variables that let a deployment opt out of telemetry or update checks.
 * Both public checks go through IsOptOutSet, so the two variables follow the same rules.
 */
namespace BrameRix.Helpers;

/// <summary>
/// Environment-variable overrides for telemetry and update checks.
///
/// Variables recognised:
///   BRAMERIX_TELEMETRY_OPTOUT - when set to 1 or true, telemetry is opted out.
///
///   BRAMERIX_UPDATE_CHECK_OPTOUT - when set to 1 or true, update checks are opted out.
/// </summary>
public static class TelemetryOverrides
{
    /// <summary>Environment variable controlling telemetry opt-out.</summary>
    public const string TelemetryOptOutVariable = "BRAMERIX_TELEMETRY_OPTOUT";

    /// <summary>Environment variable controlling update-check opt-out.</summary>
    public const string UpdateCheckOptOutVariable = "BRAMERIX_UPDATE_CHECK_OPTOUT";

    // The exact strings a deployment may set the variable to in order to opt out.
    private const string OptOutNumericValue = "1";
    private const string OptOutBooleanValue = "true";

    /// <summary>True when the telemetry opt-out variable is set.</summary>
    public static bool TelemetryOptedOut() => IsOptOutSet(TelemetryOptOutVariable);

    /// <summary>True when the update-check opt-out variable is set.</summary>
    public static bool UpdateCheckOptedOut() => IsOptOutSet(UpdateCheckOptOutVariable);

    /// <summary>
    /// True when the named variable is set to "1" or "true" (case-insensitive, surrounding
    /// whitespace ignored). Unset, empty, or any other value means not opted out.
    /// </summary>
    private static bool IsOptOutSet(string variableName)
    {
        // The variable is looked up on every call, so a change made to the process environment
        // after startup is seen by the next call.
        var raw = Environment.GetEnvironmentVariable(variableName);

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Trimming before the comparison lets a value such as "1 " with a trailing space still
        // count.
        var value = raw.Trim();

        // "1" must match exactly after trimming, while "true" matches in any case, so " TRUE "
        // opts out but "yes" or "01" does not.
        return value.Equals(OptOutNumericValue, StringComparison.Ordinal)
               || value.Equals(OptOutBooleanValue, StringComparison.OrdinalIgnoreCase);
    }
}
