/*
 * Enumerates four kinds of cluster health problem, from stopped hosts to disk usage.
 */
namespace BrameRix.Dtos.ClusterDtos;

public enum ClusterHealthProblem
{
    HostsNotRunning,
    ServicesNotRunning,
    HostsNeedsConfigUpdate,
    DiskUsageWarning
}
