/*
 * The version of one service installed on a host, the versions its package source offers, and
 * when this was last reported. A host keeps its list of these in one JSON column.
 */
namespace BrameRix.Models;

public class ServiceVersion
{
    public string Name { get; set; } = null!;

    public string? Version { get; set; }

    public ICollection<string>? AvailableVersions { get; set; }

    public DateTime UpdatedAt { get; set; }
}
