/*
 * Returns one service instance with its configuration, its stored interface records, rule counts
 * and update times, configured versus actual service status, metrics, and the location and time of
 * its last configuration backup.
 */
using BrameRix.Models;
using BrameRix.Dtos.ClusterDtos;
using System.Text.Json.Serialization;


namespace BrameRix.Dtos.HostDtos;

public class HostServiceInstanceOutputDto
{
    public long Id { get; set; }

    public string? Name { get; set; }
    public string? Description { get; set; }

    public string? TargetSoftwareName { get; set; }
    public SoftwareType TargetSoftwareType { get; set; }

    /// <summary>
    /// Interfaces are HostInterface model objects, not the input DTO shape.
    /// </summary>
    public ICollection<HostInterface>? Interfaces { get; set; }

    


    public int LoadedRules { get; set; }  

    public int FailedRules { get; set; }  

    /// <summary>
    /// Non-nullable DateTime fields serialize as DateTime.MinValue when never set, while
    /// ConfigBackupTimestamp stays null when unset.
    /// </summary>
    public DateTime LastRulesUpdate { get; set; }

    public DateTime LastIndicatorsUpdate { get; set; }

    public string? ActualServiceStatus { get; set; }

    public string? ConfiguredServiceStatus { get; set; }

    /// <summary>
    /// Uptime is a DateTime here, whereas heartbeat status reports it as a string.
    /// </summary>
    public DateTime Uptime { get; set; }

    public InstanceMetrics Metrics { get; set; }     

    public DateTime CreatedAt { get; set; }         

    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("binaryPath")]
    public string? BinaryPath { get; set; }

    [JsonPropertyName("configPath")]
    public string? ConfigPath { get; set; }

    [JsonPropertyName("rulesDir")]
    public string? RulesDir { get; set; }

    [JsonPropertyName("logDir")]
    public string? LogDir { get; set; }

    [JsonPropertyName("socketPath")]
    public string? SocketPath { get; set; }

    [JsonPropertyName("serviceName")]
    public string? ServiceName { get; set; }

    [JsonPropertyName("configBackupTimestamp")]
    public DateTime? ConfigBackupTimestamp {get; set;}

    [JsonPropertyName("configBackupPath")]
    public string? ConfigBackupPath { get; set; }
}
