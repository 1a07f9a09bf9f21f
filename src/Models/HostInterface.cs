/*
 * One network interface of a service instance and whether the instance monitors it. An instance
 * keeps its list of these in one JSON column.
 */
namespace BrameRix.Models;

public class HostInterface
{
    public string Name { get; set; } = null!;

    public bool IsMonitored { get; set; }
}
