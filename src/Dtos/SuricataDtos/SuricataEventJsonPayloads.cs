/*
 * Classes that System.Text.Json fills from counter payloads, with each JsonPropertyName attribute
 * binding a JSON key such as kernel_packets to a C# property. SuricataCounters holds two snapshots
 * under the keys t0 and t1. Each snapshot wraps a message whose capture and decoder sections are
 * typed as unsigned counters, while the other sections stay as raw JsonElement values for callers
 * to read. SuricataMessages separately wraps a collection of rule stats messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SuricataDtos;

public class SuricataMessages
{
    [JsonPropertyName("message")]
    public ICollection<SuricataRulesStatsMessage> Message { get; set; }
}
public class SuricataCaptureCounters
{
    /// <summary>
    /// These counters are ulong, so a negative or fractional number in the JSON makes
    /// deserialization throw a JsonException instead of wrapping or truncating.
    /// </summary>
    [JsonPropertyName("kernel_packets")]
    public ulong KernelPackets { get; set; }
    [JsonPropertyName("kernel_drops")]
    public ulong KernelDrops { get; set; }
    [JsonPropertyName("errors")]
    public ulong CaptureErrors { get; set; }
}
public class SuricataDecoderCounters
{
    [JsonPropertyName("pkts")]
    public ulong Packets { get; set; }
    [JsonPropertyName("bytes")]
    public ulong Bytes { get; set; }
    [JsonPropertyName("invalid")]
    public ulong Invalid { get; set; }
}
public class SuricataCountersDumpMessage
{
    [JsonPropertyName("uptime")]
    public ulong Uptime { get; set; }
    [JsonPropertyName("capture")]
    public SuricataCaptureCounters Capture { get; set; }
    [JsonPropertyName("decoder")]
    public SuricataDecoderCounters Decoder { get; set; }
    [JsonPropertyName("flow")]
    public JsonElement Flow { get; set; }
    [JsonPropertyName("defrag")]
    public JsonElement defrag { get; set; }
    [JsonPropertyName("flow_bypassed")]
    public JsonElement FlowBypassed { get; set; }
    [JsonPropertyName("tcp")]
    public JsonElement Tcp { get; set; }
    [JsonPropertyName("detect")]
    public JsonElement Detect { get; set; }
    [JsonPropertyName("app_layer")]
    public JsonElement AppLayer { get; set; }
    [JsonPropertyName("flow_mgr")]
    public JsonElement FlowManager { get; set; }
    [JsonPropertyName("http")]
    public JsonElement Http { get; set; }
    [JsonPropertyName("ftp")]
    public JsonElement Ftp { get; set; }
    [JsonPropertyName("threads")]
    public JsonElement Threads { get; set; }
}
public class SuricataCountersDump
{
    [JsonPropertyName("message")]
    public SuricataCountersDumpMessage Message { get; set; }
}
public class SuricataCounters
{
    /// <summary>
    /// The two snapshots are separate objects, and a missing t0 or t1 key leaves that property
    /// null.
    /// </summary>
    [JsonPropertyName("t0")]
    public SuricataCountersDump FirstMesurement { get; set; }
    [JsonPropertyName("t1")]
    public SuricataCountersDump SecondMeasurement { get; set; }
}
