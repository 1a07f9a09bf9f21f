/*
 * Settings for one target software: its name, a configuration profile reference, and a map of
 * custom setting keys to values.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class TargetSoftwareSettings
{
    [Required]
    [JsonPropertyName("targetSoftwareName")]
    public string TargetSoftwareName { get; set; } = null!;

    /// <summary>
    /// Required rejects a null profile even though the property type is nullable.
    /// </summary>
    [Required]
    [JsonPropertyName("configurationProfile")]
    public ConfigurationProfileReferenceInputDto? configurationProfile { get; set; }

    [Required]
    [JsonPropertyName("customSettings")]
    public IDictionary<string, string> CustomSettings { get; set; } = null!;
}
