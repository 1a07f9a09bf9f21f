/*
 * Lists which management features a cluster offers, using camelCase JSON names. Health monitoring,
 * rules and log management default to on and the rest to off. System.Text.Json keeps these
 * defaults for any property missing from the input.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class ClusterCapabilities
{
    [JsonPropertyName("serviceControl")]
    public bool ServiceControl { get; set; } = false;
    [JsonPropertyName("healthMonitoring")]
    public bool HealthMonitoring { get; set; } = true;
    [JsonPropertyName("packageManagement")]
    public bool PackageManagement { get; set; } = false;
    [JsonPropertyName("configurationManagement")]
    public bool ConfigurationManagement { get; set; } = false;
    [JsonPropertyName("rulesManagement")]
    public bool RulesManagement { get; set; } = true;
    [JsonPropertyName("logManagement")]
    public bool LogManagement { get; set; } = true;
}
