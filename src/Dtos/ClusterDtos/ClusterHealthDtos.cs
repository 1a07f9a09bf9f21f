/*
 * Enumerates three cluster health levels and four kinds of cluster health problem, both numbered
 * implicitly from zero.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum ClusterHealthStatus{ 
        Ok, 
        Warning, 
        Error,
    };

    public enum ClusterHealthProblem
    {
        HostsNotRunning,
        ServicesNotRunning,
        HostsNeedsConfigUpdate,
        DiskUsageWarning,
    };
}
