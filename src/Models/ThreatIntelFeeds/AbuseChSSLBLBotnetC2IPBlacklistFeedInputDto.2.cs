using CsvHelper.Configuration.Attributes;

namespace BrameRix.Models.ThreatIntelFeeds
{
    public class AbuseChSSLBLBotnetC2IPBlacklistFeedInputDto
    {
        /// <summary>
        /// Gets or sets the first seen date/time in UTC.
        /// </summary>
        [Index(0)]
        public DateTime FirstSeenUtc { get; set; }

        /// <summary>
        /// Gets or sets the destination IP address.
        /// </summary>
        [Index(1)]
        public string? DestIP { get; set; }

        /// <summary>
        /// Gets or sets the destination port.
        /// </summary>
        [Index(2)]
        public string? DestPort { get; set; }
    }
}
