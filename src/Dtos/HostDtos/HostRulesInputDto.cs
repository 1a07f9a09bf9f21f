/*
 * Validates a host's request for the rules of one of its instances: a padded Base64 key and an
 * instance name of 1 to 255 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.HostDtos;

public class HostRulesInputDto
{

    [Required]
    [JsonPropertyName("apiKey")]
    [RegularExpression(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$", ErrorMessage = "Invalid Api Key.")]
    public String APIKEY { get; set; }

    [Required]
    [JsonPropertyName("instanceName")]
    [StringLength(255, MinimumLength = 1, ErrorMessage = "Instance Name cannot be empty.")]
    public string InstanceName { get; set; }
}
