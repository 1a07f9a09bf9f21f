/*
 * Helpers the sensor host jobs use: the name a Suricata instance goes by on its host, which is
 * also the name the host agent reports and asks for files with.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// The instance's own name when it has one; otherwise its 1-based position among the host's
    /// Suricata IDS instances, so the second unnamed one is "2".
    /// </summary>
    public static string ResolveSuricataInstanceName(HostServiceInstance instance, IEnumerable<HostServiceInstance> hostServiceInstances)
    {
        if (!string.IsNullOrWhiteSpace(instance.Name))
            return instance.Name;

        var suricataInstances = hostServiceInstances
            .Where(i => i.TargetSoftwareType == SoftwareType.IDS)
            .Where(i => string.Equals(i.TargetSoftwareName, "Suricata", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return (suricataInstances.IndexOf(instance) + 1).ToString();
    }
}
