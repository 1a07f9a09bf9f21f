/*
 * Defines what a host sends in its periodic heartbeat (key, platform details, interfaces, metrics
 * and per-service status) and the smaller shape returned for a host's last heartbeat, which holds
 * service status, metrics and a timestamp.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos;

public class HostHeartbeatInputDto
{
    /// <summary>
    /// The pattern accepts only padded Base64: whole groups of four characters, then an optional
    /// final group of two characters plus == or three plus =. It lets an empty string through, but
    /// Required rejects empty strings by default.
    /// </summary>
    [Required]
    [JsonPropertyName("apiKey")]
    [RegularExpression(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$", ErrorMessage = "Invalid Api Key.")]
    public string APIKEY { get; set; }

    public string? Architecture { get; set; }

    public string? Distribution { get; set; }

    public string? DistributionVersion { get; set; }

    public string? Kernel { get; set; }

    public string? KernelVersion { get; set; }

    public string? PythonVersion { get; set; }

    [JsonPropertyName("NetworkInterfaces")]
    public ICollection<string>? NetworkInterfaces { get; set; }

    [Required]
    [JsonPropertyName("hostMetrics")]
    public HostMetrics HostMetrics { get; set; }

    [Required]
    [JsonPropertyName("servicesStatus")]
    public ICollection<ServiceStatusInputDto> ServicesStatus { get; set; }
}

public class ServiceStatusOutputDto
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Instances holds status entries for each running instance of this software.
    /// </summary>
    public ICollection<InstanceStatusOutputDto>? Instances { get; set; }
}

public class InstanceStatusOutputDto
{
    public string Name { get; set; } = null!;
    public string Status { get; set; } = null!;
    public string? Uptime { get; set; }
    /// <summary>
    /// Metrics here are unsigned counters keyed by name, whereas the heartbeat input keeps them as
    /// raw JSON.
    /// </summary>
    public IDictionary<string, ulong>? Metrics { get; set; }
}

public class HostHeartbeatOutputDto
{
    [Required]
    [JsonPropertyName("servicesStatus")]
    public ICollection<ServiceStatusOutputDto> ServicesStatus { get; set; }

    [Required]
    [JsonPropertyName("hostMetrics")]
    public HostMetrics HostMetrics { get; set; }

    public DateTime Date { get; set; }
}
