/*
 * Describes one row written to a CSV file for Feodo Tracker entries. Each property carries its own
 * CsvHelper header name.
 */
using CsvHelper.Configuration.Attributes;

namespace BrameRix.Models.ThreatIntelFeeds;

// Dst IP,Dst port,C2 status,First seen (UTC),Last online,Malware
public class AbuseChFeodoTrackerFeedOutputDto
{
    /// <summary>
    /// The DateTime fields are nullable, so a missing value is written as an empty cell.
    /// </summary>
    [Name("first_seen_utc")]
    public DateTime? FirstSeenUtc { get; set; }

    [Name("dst_ip")]
    public string? DestIP { get; set; }

    /// <summary>
    /// The port is kept as text, exactly as it appears in the source.
    /// </summary>
    [Name("dst_port")]
    public string? DestPort { get; set; }
    
    [Name("c2_status")]
    public string? C2Status { get; set; }
    
    [Name("last_online")]
    public DateTime? LastSeenOnline { get; set; }
    
    [Name("malware")]
    public string? Malware { get; set; }
}
