/*
 * Host memory figures in megabytes, as filled by MemoryMetricsClient.
 */
namespace BrameRix.Helpers;

public class MemoryMetrics
{
    public double Total   { get; set; }
    public double Used    { get; set; }
    public double Free    { get; set; }
    public double Available { get; set; }
}
