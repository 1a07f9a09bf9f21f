/*
 * Describes the heartbeat a host sends, with its key, platform details, network interfaces, host
 * metrics and the status of its services. Validation attributes constrain the incoming values.
 */
using BrameRix.Models;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.HostDtos
{
    public class HostHeartbeatInputDto
    {
        /// <summary>
        /// Accepts only base64 text, for example "YWJj" or "YWI=". An empty string matches the
        /// pattern, but Required still rejects it.
        /// </summary>
        [Required]
        [JsonPropertyName("apiKey")]
        [RegularExpression("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$", ErrorMessage = "Invalid Api Key.")]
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
        /// <summary>
        /// Required fails on a null value, so the list must be present even though its type is
        /// nullable.
        /// </summary>
        [Required]
        [JsonPropertyName("servicesStatus")]
        public ICollection<ServiceStatusInputDto>? ServicesStatus { get; set; }
    }
}
