/*
 * The last heartbeat a host agent sent: platform facts, host metrics and the status of each
 * reported service with its instances, stamped with the server's UTC time on receipt. It is stored
 * as one JSON column on the host. IsRecent and AllServicesAreRunning feed the cluster health check.
 */
namespace BrameRix.Models;

public class HostHeartbeat
{
    /// <summary>
    /// A heartbeat older than this no longer counts the host as running.
    /// </summary>
    public static readonly TimeSpan RecentThreshold = TimeSpan.FromMinutes(5);

    public string? Architecture { get; set; }

    public string? Distribution { get; set; }

    public string? DistributionVersion { get; set; }

    public string? Kernel { get; set; }

    public string? KernelVersion { get; set; }

    public string? PythonVersion { get; set; }

    public ICollection<ServiceStatus>? ServicesStatus { get; set; }

    public HostMetrics? HostMetrics { get; set; }

    /// <summary>
    /// UTC time the heartbeat was received.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// True when the heartbeat was received within RecentThreshold of now.
    /// </summary>
    public bool IsRecent()
    {
        return DateTime.UtcNow - Date <= RecentThreshold;
    }

    /// <summary>
    /// True when every expected service was reported with at least one instance and all of its
    /// instances are "active" (compared without regard to case). The expected services are the
    /// given target softwares, matched by name without regard to case; with no list, every
    /// reported service is checked. A heartbeat without service data counts as not running.
    /// </summary>
    public bool AllServicesAreRunning(ICollection<TargetSoftware>? targetSoftwares = null)
    {
        if (ServicesStatus == null)
            return false;

        static bool IsRunning(ServiceStatus? service) =>
            service?.Instances != null
            && service.Instances.Count > 0
            && service.Instances.All(i => string.Equals(i.Status, "active", StringComparison.OrdinalIgnoreCase));

        if (targetSoftwares == null)
            return ServicesStatus.All(IsRunning);

        return targetSoftwares.All(ts => IsRunning(ServicesStatus.FirstOrDefault(s =>
            string.Equals(s.Name, ts.Name, StringComparison.OrdinalIgnoreCase))));
    }
}
