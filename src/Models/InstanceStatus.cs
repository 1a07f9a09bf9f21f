/*
 * The status of one service instance as reported in a heartbeat: its name, state (for example
 * "active"), uptime text and the raw metrics object the agent sent, kept unparsed.
 */
using System.Text.Json;

namespace BrameRix.Models;

public class InstanceStatus
{
    public string InstanceName { get; set; } = null!;

    public string Status { get; set; } = null!;

    public string? Uptime { get; set; }

    /// <summary>
    /// Raw JSON; holds JSON null when the agent sent no metrics.
    /// </summary>
    public JsonElement Metrics { get; set; }
}
