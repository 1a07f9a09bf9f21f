/*
 * Holds one host's facts from a task result's "ansible_facts" object: architecture, distribution,
 * kernel, Python version, network interfaces, and available and installed Suricata and Filebeat
 * versions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class AnsibleHostFacts
{
    [JsonPropertyName("ansible_architecture")]
    public string Architecture { get; set; }

    [JsonPropertyName("ansible_distribution")]
    public string Distribution { get; set; }

    [JsonPropertyName("ansible_distribution_version")]
    public string DistributionVersion { get; set; }

    [JsonPropertyName("ansible_kernel")]
    public string Kernel { get; set; }

    [JsonPropertyName("ansible_kernel_version")]
    public string KernelVersion { get; set; }

    [JsonPropertyName("ansible_python_version")]
    public string PythonVersion { get; set; }

    [JsonPropertyName("ansible_interfaces")]
    public List<string> Interfaces { get; set; }

    /// <summary>
    /// ClusterTaskOutputDto finds the LatestAvailable{Name}Version and Installed{Name}Version
    /// properties by reflection, matching the name case-insensitively, so renaming them makes its
    /// uniformity checks return false; it also reads these LatestAvailable values with
    /// Version.TryParse, where "7.0.2" counts and an unparsable value is skipped.
    /// </summary>
    [JsonPropertyName("latest_available_suricata_version")]
    public string LatestAvailableSuricataVersion { get; set; }

    [JsonPropertyName("available_suricata_versions")]
    public ICollection<string> AvailableSuricataVersions { get; set; }

    /// <summary>
    /// A null or empty value on any host makes the installed-version uniformity check return false.
    /// </summary>
    [JsonPropertyName("installed_suricata_version")]
    public string? InstalledSuricataVersion { get; set; }

    [JsonPropertyName("latest_available_filebeat_version")]
    public string LatestAvailableFilebeatVersion { get; set; }

    [JsonPropertyName("available_filebeat_versions")]
    public ICollection<string> AvailableFilebeatVersions { get; set; }

    [JsonPropertyName("installed_filebeat_version")]
    public string? InstalledFilebeatVersion { get; set; }
}
