/*
 * Carries the on/off switches for each management capability of a cluster, bound from camelCase
 * JSON keys. Any switch absent from the request keeps its initializer: rules, health and log
 * management start on, while service, package and configuration management start off.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ClusterCapabilitiesInputDto
{
    /// <summary>Default value is true</summary>
    [JsonPropertyName("rulesManagement")]
    public bool RulesManagement { get; set; } = true;

    /// <summary>Default value is true</summary>
    [JsonPropertyName("healthMonitoring")]
    public bool HealthMonitoring { get; set; } = true;
    
    [JsonPropertyName("serviceControl")]    
    public bool ServiceControl { get; set; } = false;
    
    [JsonPropertyName("packageManagement")]
    public bool PackageManagement { get; set; } = false;
    
    [JsonPropertyName("configurationManagement")]
    public bool ConfigurationManagement { get; set; } = false;

    /// <summary>Default value is true</summary>
    [JsonPropertyName("logManagement")]
    public bool LogManagement { get; set; } = true;
    
}
