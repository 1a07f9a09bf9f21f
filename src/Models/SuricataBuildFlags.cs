/*
 * Maps a JSON object of sensor build features onto one bool per feature. Each property is bound to
 * its snake_case key through JsonPropertyName rather than taking the key from the property name,
 * and none of the flags depends on another.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class SuricataBuildFlags
{
    /// <summary>
    /// The JSON key is set here explicitly, so renaming the C# property does not change the key
    /// that is read or written.
    /// </summary>
    [JsonPropertyName("hyperscan")]
    public bool Hyperscan { get; set; }

    [JsonPropertyName("dpdk")]
    public bool Dpdk { get; set; }

    [JsonPropertyName("ebpf")]
    public bool Ebpf { get; set; }

    /// <summary>
    /// af_packet, af_xdp and xdp are three distinct keys, and each is read into its own flag.
    /// </summary>
    [JsonPropertyName("af_packet")]
    public bool AfPacket { get; set; }

    [JsonPropertyName("af_xdp")]
    public bool AfXdp { get; set; }

    [JsonPropertyName("nfqueue")]
    public bool NfQueue { get; set; }

    [JsonPropertyName("nflog")]
    public bool NfLog { get; set; }

    /// <summary>
    /// lua and luajit are separate flags, so a build can report one without the other.
    /// </summary>
    [JsonPropertyName("lua")]
    public bool Lua { get; set; }

    [JsonPropertyName("luajit")]
    public bool LuaJit { get; set; }

    [JsonPropertyName("libmagic")]
    public bool LibMagic { get; set; }

    [JsonPropertyName("geoip2")]
    public bool GeoIP2 { get; set; }

    [JsonPropertyName("unix_socket")]
    public bool UnixSocket { get; set; }

    [JsonPropertyName("netmap")]
    public bool Netmap { get; set; }

    [JsonPropertyName("pfring")]
    public bool PfRing { get; set; }

    [JsonPropertyName("xdp")]
    public bool Xdp { get; set; }

    [JsonPropertyName("lz4")]
    public bool Lz4 { get; set; }

    /// <summary>
    /// ja3 and ja4 are separate flags.
    /// </summary>
    [JsonPropertyName("ja3")]
    public bool Ja3 { get; set; }

    [JsonPropertyName("ja4")]
    public bool Ja4 { get; set; }

    [JsonPropertyName("hiredis")]
    public bool Hiredis { get; set; }

    [JsonPropertyName("libjansson")]
    public bool LibJansson { get; set; }

    [JsonPropertyName("systemd")]
    public bool Systemd { get; set; }

    [JsonPropertyName("landlock")]
    public bool Landlock { get; set; }

    /// <summary>
    /// Any key missing from the JSON leaves its flag at false.
    /// </summary>
    [JsonPropertyName("rust")]
    public bool Rust { get; set; }
}
