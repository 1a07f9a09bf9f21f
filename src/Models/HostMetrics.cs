/*
 * Host-level metrics from a heartbeat. DiskUsage is a percentage text such as "85%", used for the
 * disk usage health warning; any other metric the agent sends is kept as it came, so it is stored
 * and returned to the console unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class HostMetrics
{
    [JsonPropertyName("diskUsage")]
    public string? DiskUsage { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? OtherMetrics { get; set; }
}
