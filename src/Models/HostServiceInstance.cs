/*
 * One running instance of a target software on a host: its configuration (name, software, paths,
 * service name and the interfaces it may monitor) and the runtime state that heartbeats and tasks
 * fill in (statuses, uptime, rule counts, metrics and the last configuration backup). Name and
 * ServiceName are each unique per host, without regard to case.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Models;

public class HostServiceInstance
{
    public long Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The normalised software name, for example Suricata or Filebeat.
    /// </summary>
    public string TargetSoftwareName { get; set; } = null!;

    public SoftwareType TargetSoftwareType { get; set; }

    /// <summary>
    /// Stored as a JSON array; never null on entities built by the mappings.
    /// </summary>
    public ICollection<HostInterface> Interfaces { get; set; } = [];

    public int LoadedRules { get; set; }

    public int FailedRules { get; set; }

    public DateTime LastRulesUpdate { get; set; }

    public DateTime LastIndicatorsUpdate { get; set; }

    /// <summary>
    /// The state last reported by the host, such as "active".
    /// </summary>
    public string? ActualServiceStatus { get; set; }

    /// <summary>
    /// The state the console wants the service to be in.
    /// </summary>
    public string? ConfiguredServiceStatus { get; set; }

    /// <summary>
    /// The time the service was (re)started, not a duration.
    /// </summary>
    public DateTime Uptime { get; set; }

    public InstanceMetrics? Metrics { get; set; }

    public string? BinaryPath { get; set; }

    public string? ConfigPath { get; set; }

    public string? RulesDir { get; set; }

    public string? LogDir { get; set; }

    public string? SocketPath { get; set; }

    public string? ServiceName { get; set; }

    public DateTime? ConfigBackupTimestamp { get; set; }

    public string? ConfigBackupPath { get; set; }

    public long HostId { get; set; }

    public Host Host { get; set; } = null!;

    public ICollection<DeploymentTemplateInstanceRelationship>? DeploymentTemplateInstanceRelationships { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
