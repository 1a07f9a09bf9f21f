namespace BrameRix.Helpers;

/// <summary>
/// Wellknown service status strings.
/// </summary>
public static class ServiceStatusValues
{
    /// <summary>The service is installed and currently running.</summary>
    public const string Active = "active";

    /// <summary>The service is installed but currently stopped, or its state cannot be determined.</summary>
    public const string Inactive = "inactive";

    /// <summary>
    /// True when <paramref name="status"/> reports the service is running.
    /// Surrounding whitespace is ignored; comparison is otherwise case-insensitive.
    /// </summary>
    public static bool IsActive(string? status) =>
        string.Equals(status?.Trim(), Active, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when <paramref name="status"/> reports the service is stopped.
    /// Surrounding whitespace is ignored; comparison is otherwise case-insensitive.
    /// </summary>
    public static bool IsInactive(string? status) =>
        string.Equals(status?.Trim(), Inactive, StringComparison.OrdinalIgnoreCase);
}
