/*
 * Holds integer counters for a host's changed, failed, ignored, ok, rescued, skipped and
 * unreachable outcomes.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class SingleHostStat
{
    /// <summary>
    /// If a key is missing from the JSON, its counter stays at 0.
    /// </summary>
    [JsonPropertyName("changed")]
    public int Changed { get; set; }

    [JsonPropertyName("failures")]
    public int Failures { get; set; }

    [JsonPropertyName("ignored")]
    public int Ignored { get; set; }

    [JsonPropertyName("ok")]
    public int Ok { get; set; }

    [JsonPropertyName("rescued")]
    public int Rescued { get; set; }

    [JsonPropertyName("skipped")]
    public int Skipped { get; set; }

    [JsonPropertyName("unreachable")]
    public int Unreachable { get; set; }
}
