/*
 * Stores a threat indicator's value, score, type, status, sources and attributes with ingest and
 * expiry times, and converts type and status to and from lowercase strings. The type parser is
 * lenient and the status parser is strict, so any caller parsing status must handle an exception.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameRix.Models;

public class Indicator
{
    public long Id { get; set; }

    public string Value { get; set; } = null!;

    public long Score { get; set; }

    public IndicatorType Type { get; set; }

    public IndicatorStatus Status { get; set; }

    public ICollection<IndicatorSource>? Sources { get; set; }

    public ICollection<IndicatorAttribute>? IndicatorAttributes { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Kept separate from UpdatedAt; no logic in this class sets or compares these timestamps.
    /// </summary>
    public DateTime LastIngestedAt { get; set; }

    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Lowercases the input first, so "IP" and "ip" both give IP. Any unlisted text maps to Unknown
    /// and never throws, although null input fails inside ToLower. NotSupported cannot be produced
    /// here.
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
    /// Inverse of the parser. NotSupported writes "not_supported", and reading that back gives
    /// Unknown, so this round trip does not return the original value.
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
    /// Unlike the type parser, unlisted text throws an ArgumentException whose message contains the
    /// lowercased input, so "Paused" fails with "Invalid status: paused".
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
    /// Any value outside the five named statuses becomes "unknown", which the status parser will
    /// reject.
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
