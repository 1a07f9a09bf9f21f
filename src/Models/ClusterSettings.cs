/*
 * Per-cluster settings with camelCase JSON names: log management and rules management. Both parts
 * start with their defaults, so a cluster created with only one of them set still has the other.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class ClusterSettings
{
    [JsonPropertyName("logManagement")]
    public LogManagementSettings LogManagement { get; set; } = new();

    [JsonPropertyName("rulesManagement")]
    public RulesManagementSettings RulesManagement { get; set; } = new();
}
