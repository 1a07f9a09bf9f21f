using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds;

public class AbuseChThreatFoxFeedIOC
{
    /// <summary>
    /// Gets or sets the unique identifier of the IOC.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Gets or sets the actual IOC value.
    /// </summary>
    [JsonPropertyName("ioc")]
    public string? IOC { get; set; }

    /// <summary>
    /// Gets or sets the threat type associated with the IOC.
    /// </summary>
    [JsonPropertyName("threat_type")]
    public string? ThreatType { get; set; }

    /// <summary>
    /// Gets or sets the description of the threat type.
    /// </summary>
    [JsonPropertyName("threat_type_desc")]
    public string? ThreatTypeDescription { get; set; }

    /// <summary>
    /// Gets or sets the type of the IOC.
    /// </summary>
    [JsonPropertyName("ioc_type")]
    public string? IOCType { get; set; }

    /// <summary>
    /// Gets or sets the description of the IOC type.
    /// </summary>
    [JsonPropertyName("ioc_type_desc")]
    public string? IOCTypeDescription { get; set; }

    /// <summary>
    /// Gets or sets the name of the malware associated with the IOC.
    /// </summary>
    [JsonPropertyName("malware")]
    public string? Malware { get; set; }

    /// <summary>
    /// Gets or sets the printable name of the malware.
    /// </summary>
    [JsonPropertyName("malware_printable")]
    public string? MalwarePrintable { get; set; }

    /// <summary>
    /// Gets or sets the alias of the malware.
    /// </summary>
    [JsonPropertyName("malware_alias")]
    public string? MalwareAlias { get; set; }

    /// <summary>
    /// Gets or sets the Malpedia link related to the malware.
    /// </summary>
    [JsonPropertyName("malware_malpedia")]
    public string? MalwareMalpedia { get; set; }

    /// <summary>
    /// Gets or sets the confidence level associated with the IOC.
    /// </summary>
    [JsonPropertyName("confidence_level")]
    public long ConfidenceLevel { get; set; }

    /// <summary>
    /// Gets or sets the first seen date of the IOC.
    /// </summary>
    [JsonPropertyName("first_seen")]
    [JsonConverter(typeof(AbuseChThreatFoxFeedCustomDateTimeConverter))]
    public DateTime FirstSeen { get; set; }

    /// <summary>
    /// Gets or sets the last seen date of the IOC.
    /// </summary>
    [JsonPropertyName("last_seen")]
    [JsonConverter(typeof(AbuseChThreatFoxFeedCustomDateTimeConverter))]
    public DateTime LastSeen { get; set; }

    /// <summary>
    /// Gets or sets the reference URL related to the IOC.
    /// </summary>
    [JsonPropertyName("reference")]
    public string? Reference { get; set; }

    /// <summary>
    /// Gets or sets the reporter of the IOC.
    /// </summary>
    [JsonPropertyName("reporter")]
    public string? Reporter { get; set; }

    /// <summary>
    /// Gets or sets the tags associated with the IOC.
    /// </summary>
    [JsonPropertyName("tags")]
    public ICollection<string>? Tags { get; set; }
}
