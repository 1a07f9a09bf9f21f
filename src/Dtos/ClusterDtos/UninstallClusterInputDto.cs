/*
 * Holds the single option for uninstalling a cluster; omitting it leaves the force flag false.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class UninstallClusterInputDto
{
    //Force to delete all the cluster information in case some host is not accessible
    [JsonPropertyName("forceRemoveUnresponsiveHosts")]
    public bool ForceRemoveUnresponsiveHosts { get; set; }
}
