/*
 * Carries the indicator alerting switches and expiry cleanup setting; the bools are non-nullable,
 * so omitted switches bind as false.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto;

public class UpdateIndicatorsAlertingSettingsInputDto
{
    public bool IndicatorsAlertingIsEnabled { get; set; }
    public bool AlertOnOutboundConnectionsToMaliciousIPs { get; set; }
    public bool AlertOnInboundConnectionsFromMaliciousIPs { get; set; }
    public bool AlertOnDNSQueriesToMaliciousFQDNs { get; set; }
    public bool AlertOnHttpRequestsToMaliciousFQDNs { get; set; }
    public bool AlertOnTlsConnectionsToMaliciousFQDNs { get; set; }
    public bool AlertOnMaliciousFilesDownloads { get; set; }
    public bool AlertOnMaliciousFilesUploads { get; set; }
    public bool DeleteExpiredIndicators { get; set; }

    /// <summary>
    /// Only the day count is nullable: Range skips null, so it may be omitted, but any given value
    /// must lie in 7 through 356.
    /// </summary>
    [Range(7, 356, ErrorMessage = "Please enter a value between {1} and {2} days.")]
    public int? DeleteExpiredIndicatorsAfter { get; set; }
}
