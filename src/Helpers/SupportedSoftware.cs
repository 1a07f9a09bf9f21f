/*
 * Defines the IDS and log-shipping software names the cluster endpoints accept, in three forms
 * that must agree: string constants, regex patterns for validation attributes, and read-only
 * lists. The checks handle case differently. IsValid is case-sensitive like the regex patterns,
 * while IsValidIgnoreCase, Normalize, IsIdsSoftware and IsLogShipperSoftware ignore case.
 * Normalize returns the canonical spelling, or null for a blank or unknown name. GetSoftwareType
 * builds on the two subset checks to map a name to the DTO software type, so "suricata" resolves
 * to IDS.
 */
using BrameRix.Dtos;

namespace BrameRix.Helpers;

/// <summary>
/// Wellknown IDS and Log Shipper software names BrameRix's cluster management
/// endpoints accept on requests that nominate a software explicitly.
///
/// The matching validation regex pattern is exposed as
/// <see cref="ValidationRegexPattern"/> for use in <c>Matches(...)</c> DataAnnotations.
/// </summary>
public static class SupportedSoftware
{
    // Canonical values; keep in sync with ClusterDtos.IdsSoftwares and ClusterDtos.LogShipperSoftwares.
    public const string Suricata = "Suricata";
    /// <summary>
    /// The regex patterns are written out by hand as constants. Adding a software name therefore
    /// means updating the constant, the matching patterns and the lists together.
    /// </summary>
    public const string Filebeat = "Filebeat";

    /// <summary>
    /// Shared <c>Matches(...)</c> regex pattern that accepts only the wellknown IDS and Log
    /// Shipper names listed above. Case-sensitive: callers pass the canonical spelling.
    ///
    /// Use the dedicated <see cref="LogShipperValidationRegexPattern"/> and <see cref="IdsValidationRegexPattern"/> for DTO properties that accept only one type of software.
    /// </summary>
    public const string ValidationRegexPattern = "^(Suricata|Filebeat)$";

    /// <summary>
    /// Dedicated <c>Matches(...)</c> regex pattern used for all wellknown Log Shipper softwares.
    /// </summary>
    public const string LogShipperValidationRegexPattern = "^Filebeat$";

    /// <summary>
    /// Dedicated <c>Matches(...)</c> regex pattern used for all wellknown IDS softwares.
    /// </summary>
    public const string IdsValidationRegexPattern = "^Suricata$";


    /// <summary>Canonical set of supported software names, mirroring the validation regex above.</summary>
    public static readonly IReadOnlyList<string> All = [Suricata, Filebeat];

    /// <summary>The IDS subset of <see cref="All"/> (currently just Suricata).</summary>
    public static readonly IReadOnlyList<string> IdsSoftware = [Suricata];

    /// <summary>The Log Shipper subset of <see cref="All"/> (currently just Filebeat).</summary>
    public static readonly IReadOnlyList<string> LogShipperSoftware = [Filebeat];

    /// <summary>
    /// True when <paramref name="softwareName"/> is one of the wellknown IDS or Log
    /// Shipper names. Comparison is case-sensitive, matching the validation regex
    /// above.
    /// </summary>
    public static bool IsValid(string softwareName) =>
        All.Contains(softwareName);

    /// <summary>
    /// True when <paramref name="softwareName"/> is one of the wellknown IDS or Log
    /// Shipper names, ignoring case.
    /// </summary>
    public static bool IsValidIgnoreCase(string softwareName) =>
        All.Contains(softwareName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the canonical spelling for <paramref name="softwareName"/> (matched
    /// case-insensitively), or <c>null</c> when the name is not recognised.
    /// </summary>
    public static string? Normalize(string softwareName) =>
        string.IsNullOrWhiteSpace(softwareName)
            ? null
            : All.FirstOrDefault(s => s.Equals(softwareName, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="softwareName"/> is on the wellknown IDS list.</summary>
    public static bool IsIdsSoftware(string softwareName) =>
        IdsSoftware.Contains(softwareName, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="softwareName"/> is on the wellknown Log Shipper list.</summary>
    public static bool IsLogShipperSoftware(string softwareName) =>
        LogShipperSoftware.Contains(softwareName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the <see cref="ClusterDtos.SoftwareType"/> for <paramref name="softwareName"/>,
    /// matching case-insensitively against the wellknown IDS and Log Shipper softwares.
    /// Throws <see cref="ArgumentException"/> for unknown software names.
    /// </summary>
    public static Dtos.ClusterDtos.SoftwareType GetSoftwareType(string softwareName)
    {
        // IDS is checked before log shipper, so a name on both lists would resolve to IDS.
        if (IsIdsSoftware(softwareName))
        {
            return Dtos.ClusterDtos.SoftwareType.IDS;
        }

        // With the current lists, Filebeat in any letter case reaches this branch.
        if (IsLogShipperSoftware(softwareName))
        {
            return Dtos.ClusterDtos.SoftwareType.LogShipper;
        }

        // Unknown names, including empty or null ones, reach this throw because neither
        // case-insensitive lookup matches them.
        throw new ArgumentException($"Unknown Software type for software name: {softwareName}");
    }
}
