/*
 * Shapes the per-service status part of a heartbeat. Each service gives its software name, version
 * and available versions, and lists instance statuses with uptime, raw metrics and the interfaces
 * being monitored.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos;

public class InstanceStatusInputDto
{
    [Required]
    [JsonPropertyName("instanceName")]
    public string InstanceName { get; set; }

    [Required]
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("uptime")]
    public string? Uptime { get; set; }

    /// <summary>
    /// Kept as an unparsed JsonElement so any object shape is accepted; when the field is absent it
    /// is the default element whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("metrics")]
    public JsonElement Metrics { get; set; }

    [JsonPropertyName("monitoredInterfaces")]
    public ICollection<string>? MonitoredInterfaces { get; set; }

    [JsonPropertyName("monitoredInterfacesSource")]
    public string? MonitoredInterfacesSource { get; set; }
}

public class ServiceStatusInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported software name")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("availableVersions")]
    public ICollection<string>? AvailableVersions { get; set; }

    [JsonPropertyName("instances")]
    public ICollection<InstanceStatusInputDto>? Instances { get; set; }
}
