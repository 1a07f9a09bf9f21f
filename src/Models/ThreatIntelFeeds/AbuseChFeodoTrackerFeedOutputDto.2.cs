using CsvHelper.Configuration.Attributes;

namespace BrameRix.Models.ThreatIntelFeeds
{
    public class AbuseChFeodoTrackerFeedOutputDto
    {
        /// <summary>
        /// The CSV field containing the first seen timestamp in UTC.
        /// </summary>
        [Name("first_seen_utc")]
        public DateTime? FirstSeenUtc { get; set; }

        /// <summary>
        /// The CSV field containing the destination IP address.
        /// </summary>
        [Name("dst_ip")]
        public string? DestIP { get; set; }

        /// <summary>
        /// The CSV field containing the destination port.
        /// </summary>
        [Name("dst_port")]
        public string? DestPort { get; set; }

        /// <summary>
        /// The CSV field containing the command and control status.
        /// </summary>
        [Name("c2_status")]
        public string? C2Status { get; set; }

        /// <summary>
        /// The CSV field containing the last seen online timestamp in UTC.
        /// </summary>
        [Name("last_online")]
        public DateTime? LastSeenOnline { get; set; }

        /// <summary>
        /// The CSV field containing the malware name.
        /// </summary>
        [Name("malware")]
        public string? Malware { get; set; }
    }
}
