/*
 * Links a target software name to a configuration profile and a string-to-string map of custom
 * settings.
 */
using BrameRix.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class TargetSoftwareSettings
{
    [Required]
    [JsonPropertyName("targetSoftwareName")]
    public string TargetSoftwareName { get; set; }

    [Required]
    [JsonPropertyName("configurationProfile")]
    public ConfigurationProfile configurationProfile { get; set; }

    [Required]
    [JsonPropertyName("customSettings")]
    public IDictionary<string, string>? CustomSettings { get; set; }
}
