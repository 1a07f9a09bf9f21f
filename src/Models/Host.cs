/*
 * A monitored machine inside a configuration group: its address, the API key its agent sends,
 * platform facts (reported at deployment and refreshed by heartbeats), its network interfaces, the
 * versions of the services installed on it, its service instances and its last heartbeat. The
 * interfaces-to-monitor column is a shadow column declared in BrameRixContext, so it has no property
 * here.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class Host
{
    public long Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// IPv4, IPv6 or DNS name; unique across all hosts.
    /// </summary>
    [Required]
    public string FQDN { get; set; } = null!;

    /// <summary>
    /// The key the host agent presents with each heartbeat.
    /// </summary>
    public string? ApiKey { get; set; }

    public string? Architecture { get; set; }

    public string? Distribution { get; set; }

    public string? DistributionVersion { get; set; }

    public string? Kernel { get; set; }

    public string? KernelVersion { get; set; }

    public string? PythonVersion { get; set; }

    /// <summary>
    /// Interface names as last reported, stored as a JSON array.
    /// </summary>
    public ICollection<string>? NetworkInterfaces { get; set; }

    /// <summary>
    /// One entry per installed service, stored as a JSON array and edited in place by heartbeats.
    /// </summary>
    public ICollection<ServiceVersion>? ServicesVersion { get; set; }

    public ICollection<HostServiceInstance>? ServicesInstances { get; set; }

    /// <summary>
    /// Set when the group's configuration changed and has not been pushed to this host yet.
    /// </summary>
    public bool NeedsConfigUpdate { get; set; }

    public HostHeartbeat? LastHeartBeat { get; set; }

    public SuricataBuildFlags? DetectedSuricataBuildFlags { get; set; }

    public HostPlatformType DetectedPlatformType { get; set; }

    /// <summary>
    /// Null when the deployment facts did not say whether the platform manages the engine's
    /// configuration.
    /// </summary>
    public bool? IsSuricataConfigPlatformManaged { get; set; }

    public ConfGroup ConfGroup { get; set; } = null!;

    public ICollection<DeploymentTemplateHostRelationship>? DeploymentTemplateHostRelationships { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
