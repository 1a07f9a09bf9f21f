/*
 * A software package a cluster runs (for example Suricata or Filebeat): its name, major version
 * and version, software type and the repository it is installed from, plus a flag telling whether
 * the cluster's configuration profile still has to be upgraded to match the installed version.
 * A cluster keeps its list of these in one JSON column.
 */
using System.Text.Json;
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Models;

public class TargetSoftware
{
    public string Name { get; set; } = null!;

    /// <summary>
    /// Null for pre-installed software, whose version the console does not choose.
    /// </summary>
    public string? MajorVersion { get; set; }

    public string? Version { get; set; }

    public SoftwareType Type { get; set; }

    public RepositoryType Repository { get; set; }

    public bool NeedsConfigurationProfileUpgrade { get; set; }

    /// <summary>
    /// Returns an independent copy, made the same way the JSON column stores the value, so that
    /// later edits to either object do not affect the other.
    /// </summary>
    public TargetSoftware? DeepClone()
    {
        return JsonSerializer.Deserialize<TargetSoftware>(JsonSerializer.Serialize(this));
    }
}
