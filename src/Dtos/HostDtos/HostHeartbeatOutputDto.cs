/*
 * Shapes the heartbeat data returned for a host: the status of each service, the status, uptime
 * text and named counters of each of its instances, and the host's metrics and date.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos
{
    public class ServiceStatusOutputDto
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public ICollection<InstanceStatusOutputDto> Instances { get; set; }
    }

    public class InstanceStatusOutputDto
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string Uptime { get; set; }
        /// <summary>
        /// Counters are unsigned 64-bit, so a negative metric cannot be held.
        /// </summary>
        public IDictionary<string, ulong> Metrics { get; set; }
    }

    public class HostHeartbeatOutputDto
    {
        [Required]
        [JsonPropertyName("servicesStatus")]
        public ICollection<ServiceStatusOutputDto>? ServicesStatus { get; set; }
        [Required]
        [JsonPropertyName("hostMetrics")]
        public HostMetrics? HostMetrics { get; set; }
        public DateTime Date { get; set; }
    }
}
