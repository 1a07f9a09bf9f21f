/*
 * Holds log management settings with camelCase JSON names. The defaults are enabled, 90 days kept,
 * a disk threshold of 50 and a 15-minute run interval, and none of them is range-checked here.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class LogManagementSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("keepDays")]
    public int KeepDays { get; set; } = 90;

    [JsonPropertyName("diskUtilizationThreshold")]
    public int DiskUtilizationThreshold { get; set; } = 50;

    [JsonPropertyName("runFrequencyMinutes")]
    public int RunFrequencyMinutes { get; set; } = 15;
}
