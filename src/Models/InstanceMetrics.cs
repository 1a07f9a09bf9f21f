/*
 * Traffic figures of one engine instance, computed from its heartbeat counters: per-second rates
 * and running totals for captured packets, dropped packets, capture errors and captured bytes,
 * with the server time they were computed at.
 */
using System.Text.Json;

namespace BrameRix.Models;

public class InstanceMetrics
{
    public ulong CapturedPacketsPerSecond { get; set; }

    public ulong TotalCapturedPackets { get; set; }

    public ulong DroppedPacketsPerSecond { get; set; }

    public ulong TotalDroppedPackets { get; set; }

    public ulong CaptureErrorsPerSecond { get; set; }

    public ulong TotalCaptureErrors { get; set; }

    public ulong CapturedBytesPerSecond { get; set; }

    public ulong TotalCapturedBytes { get; set; }

    public DateTime MetricsDate { get; set; }

    /// <summary>
    /// The metrics as JSON text, for logs.
    /// </summary>
    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
