/*
 * Describes one row read from the SSLBL botnet C2 IP CSV feed. Columns are bound by position, not
 * by header name.
 */
using CsvHelper.Configuration.Attributes;

namespace BrameRix.Models.ThreatIntelFeeds;

// # Abuse.ch SSLBL Botnet C2 IP Blacklist - CSV with dstip and dstport - Last updated: 2026-02-15 03:30:01 UTC
// # Terms of Use: https://sslbl.abuse.ch/termsofuse/
// # Data is published under CC0 license: https://creativecommons.org/publicdomain/zero/1.0/
// #
// # The following botnet C&C servers have been identified by abuse.ch
// # and are listed along with the dedicated TCP port:
// #
// # firstseen_utc,dst_ip,dst_port

public class AbuseChSSLBLBotnetC2IPBlacklistFeedInputDto
{
    /// <summary>
    /// Index attributes bind columns by position, so column 0 is the first-seen time and the header
    /// text is never matched. This field is a non-nullable DateTime, so every row must hold a date
    /// in this column that can be parsed.
    /// </summary>
    [Index(0)]
    public DateTime FirstSeenUtc { get; set; }

    [Index(1)]
    public string? DestIP { get; set; }
    
    /// <summary>
    /// The port stays as text, with no numeric parsing.
    /// </summary>
    [Index(2)]
    public string? DestPort { get; set; }
}
