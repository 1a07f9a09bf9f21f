/*
 * Names a host and one of its service instances in a rules request. The key must be in base64
 * form, and the instance name must be 1 to 255 characters long.
 */
using BrameRix.Models;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.HostDtos
{
    public class HostRulesInputDto
    {
        [Required]
        [JsonPropertyName("apiKey")]
        [RegularExpression("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$", ErrorMessage = "Invalid Api Key.")]
        public string APIKEY { get; set; }

        [Required]
        [StringLength(255, MinimumLength = 1, ErrorMessage = "Instance Name cannot be empty.")]
        [JsonPropertyName("instanceName")]
        public string InstanceName { get; set; }
    }
}
