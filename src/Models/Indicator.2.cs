/*
 * Holds one threat-intelligence indicator with its score, type, status, sources, attributes and
 * timestamps, plus static helpers that turn the type and status enums into lowercase text and
 * back. Parsing lowercases its input first, so "IP" and "ip" give the same value. An unknown type
 * string quietly becomes Unknown, while an unknown status string throws.
 */
using BrameRix.Services.IntelManager.FeedCommunication;
using BrameRix.Services.IntelManager.RuleGenerator;

namespace BrameRix.Models
{
    public class Indicator
    {
        public long Id { get; set; }

        public string? Value { get; set; }
        public long Score { get; set; }
        public IndicatorType Type { get; set; }
        public IndicatorStatus Status { get; set; }
        public ICollection<IndicatorSource>? Sources { get; set; }
        public ICollection<IndicatorAttribute>? IndicatorAttributes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime LastIngestedAt { get; set; }
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Input is lowercased before matching, so "SHA256" yields SHA256. Any text that matches no
        /// case, including "not_supported", yields Unknown rather than an error. A null argument
        /// throws at the ToLower call.
        /// </summary>
        public static IndicatorType StringToIndicatorType(string typeString)
        {
            typeString = typeString.ToLower();
            return typeString switch
            {
                "ip" => IndicatorType.IP,
                "ip_port" => IndicatorType.IP_PORT,
                "fqdn" => IndicatorType.FQDN,
                "email" => IndicatorType.EmailAddress,
                "url" => IndicatorType.URL,
                "md5" => IndicatorType.MD5,
                "sha1" => IndicatorType.SHA1,
                "sha256" => IndicatorType.SHA256,
                _ => IndicatorType.Unknown,
            };
        }

        /// <summary>
        /// This is the inverse of StringToIndicatorType for the eight parseable types. NotSupported
        /// becomes "not_supported", which parses back as Unknown, so that value does not survive a
        /// round trip.
        /// </summary>
        public static string GetIndicatorTypeAsString(IndicatorType type)
        {
            return type switch
            {
                IndicatorType.IP => "ip",
                IndicatorType.IP_PORT => "ip_port",
                IndicatorType.FQDN => "fqdn",
                IndicatorType.EmailAddress => "email",
                IndicatorType.URL => "url",
                IndicatorType.MD5 => "md5",
                IndicatorType.SHA1 => "sha1",
                IndicatorType.SHA256 => "sha256",
                IndicatorType.NotSupported => "not_supported",
                IndicatorType.Unknown => "unknown",
                _ => "unknown",
            };
        }

        /// <summary>
        /// An unrecognised status throws ArgumentException with the lowercased input in its
        /// message, so "Active" gives "Invalid status: active".
        /// </summary>
        public static IndicatorStatus StringToIndicatorStatus(string statusString)
        {
            statusString = statusString.ToLower();
            return statusString switch
            {
                "enabled" => IndicatorStatus.Enabled,
                "disabled" => IndicatorStatus.Disabled,
                "expired" => IndicatorStatus.Expired,
                "review" => IndicatorStatus.Review,
                "whitelisted" => IndicatorStatus.Whitelisted,
                _ => throw new ArgumentException("Invalid status: " + statusString),
            };
        }

        /// <summary>
        /// Any value outside the five named statuses yields "unknown", which
        /// StringToIndicatorStatus rejects with an exception.
        /// </summary>
        public static string GetIndicatorStatusAsString(IndicatorStatus status)
        {
            return status switch
            {
                IndicatorStatus.Enabled => "enabled",
                IndicatorStatus.Disabled => "disabled",
                IndicatorStatus.Expired => "expired",
                IndicatorStatus.Review => "review",
                IndicatorStatus.Whitelisted => "whitelisted",
                _ => "unknown",
            };
        }
    }
}
