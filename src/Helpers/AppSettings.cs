/*
 * Holds the stored application settings as one object whose values must all come from database
 * entries. Each setting uses a nullable type, so a missing entry stays null instead of quietly
 * becoming false or zero. The Required attribute then turns that null into a validation error, and
 * the {0} placeholder puts the property name into the message. Only the update-check results may
 * be absent. The settings cover indicator alerting, rule rewriting and metadata injection, expiry
 * cleanup, telemetry, update checks and operation timeouts.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Helpers;

public class AppSettings : Validatable
{
    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? IndicatorsAlertingIsEnabled { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnOutboundConnectionsToMaliciousIPs { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnInboundConnectionsFromMaliciousIPs { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnDNSQueriesToMaliciousFQDNs { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnHttpRequestsToMaliciousFQDNs { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnTlsConnectionsToMaliciousFQDNs { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnMaliciousFilesDownloads { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? AlertOnMaliciousFilesUploads { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? DeleteExpiredIndicators { get; set; }

    /// <summary>
    /// Required only checks that the entry exists and enforces no range, so zero or a negative
    /// count passes this attribute.
    /// </summary>
    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public int? DeleteExpiredIndicatorsAfter { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TransformRuleAction { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TransformPriorityKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TransformThresholdKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TransformTargetKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? UseHeuristicsToSetTargetKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? InjectUserAddedAttributesToRulesMetadataKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? InjectRuleIdToRulesMetadataKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? InjectRuleUrlToRulesMetadataKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? InjectCategoryToRulesMetadataKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? InjectExtractedReferencesToRulesMetadataKeyword { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TransformExternalNetToAny { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? DeleteExpiredRules { get; set; }

    /// <summary>
    /// Pairs with DeleteExpiredRules the way DeleteExpiredIndicatorsAfter pairs with
    /// DeleteExpiredIndicators. Both halves are required, so a missing count fails validation even
    /// when deletion is switched off.
    /// </summary>
    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public int? DeleteExpiredRulesAfter { get; set; }

    /// <summary>
    /// The one setting without Required, so null is a valid value here and does not fail
    /// validation.
    /// </summary>
    public string? AppUpdatesCheckResults { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? CheckForUpdatesEnabled { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public bool? TelemetryEnabled { get; set; }

    /// <summary>
    /// For a string, Required also rejects an empty or whitespace-only value, not only null.
    /// </summary>
    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public string? InstanceId { get; set; }

    /// <summary>
    /// Timeouts in seconds. As with the other integers, only presence is checked, so callers get
    /// whatever whole number the entry holds.
    /// </summary>
    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public int? PackageManagerTaskTimeoutSeconds { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public int? QuickOperationTimeoutSeconds { get; set; }

    [Required(ErrorMessage = "The {0} setting database entry is missing.")]
    public int? LongOperationTimeoutSeconds { get; set; }
}
