/*
 * The status of one service as reported in a heartbeat: its name, installed and available
 * versions, and the status of each of its instances.
 */
namespace BrameRix.Models;

public class ServiceStatus
{
    public string Name { get; set; } = null!;

    public string? Version { get; set; }

    public ICollection<string>? AvailableVersions { get; set; }

    public ICollection<InstanceStatus>? Instances { get; set; }
}
