/*
 * Option to force-remove unresponsive hosts when uninstalling a cluster.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class UninstallClusterInputDto
{
    [JsonPropertyName("forceRemoveUnresponsiveHosts")]
    public bool ForceRemoveUnresponsiveHosts { get; set; }
}
