/*
 * Tells which target software can be given a configuration profile when Configuration Management
 * is switched on for a cluster: only the well-known IDS and log-shipper software, and only under
 * the software type its name stands for.
 */
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Helpers;

public static class ConfigurationProfileDefaultSoftware
{
    /// <summary>
    /// True when <paramref name="softwareName"/> is a well-known software (any letter case) and
    /// <paramref name="softwareType"/> is the type that name resolves to; "suricata" with IDS
    /// passes, "Suricata" with LogShipper and unknown names do not.
    /// </summary>
    public static bool IsSystemDefaultEligible(string softwareName, SoftwareType softwareType) =>
        SupportedSoftware.IsValidIgnoreCase(softwareName)
        && SupportedSoftware.GetSoftwareType(softwareName) == softwareType;
}
