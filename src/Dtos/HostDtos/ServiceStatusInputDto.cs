/*
 * Describes the service status a host reports in a heartbeat. Each service gives its name, its
 * version and the versions it can use. Each of its instances gives a name, a status, uptime text
 * and free-form metrics.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;


namespace BrameRix.Dtos.HostDtos
{

    public class InstanceStatusInputDto
    {
        /// Required
        [Required]
        [JsonPropertyName("instanceName")]
        public string InstanceName { get; set; }

        /// Required
        [Required]
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("uptime")]
        public string? Uptime { get; set; }

        /// <summary>
        /// Kept as a raw JsonElement, so metrics of any shape are accepted. When the field is
        /// missing, the value stays default, with ValueKind Undefined.
        /// </summary>
        [JsonPropertyName("metrics")]
        public System.Text.Json.JsonElement Metrics { get; set; }
    }

    public class ServiceStatusInputDto
    {
        /// <summary>
        /// A full match is required, so only "Suricata" or "Filebeat" are accepted.
        /// </summary>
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
}
