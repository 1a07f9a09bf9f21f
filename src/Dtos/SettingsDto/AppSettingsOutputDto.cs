/*
 * Returns the application settings with every value nullable, so a setting that holds no value
 * serializes as null instead of false or 0.
 */
namespace BrameRix.Dtos.SettingsDto;

public class AppSettingsOutputDto
{
    /// <summary>
    /// These eleven flags match UpdateIdsRulesTransformationSettingsInputDto name for name.
    /// </summary>
    public bool? TransformRuleAction { get; set; }
    public bool? TransformPriorityKeyword { get; set; }
    public bool? TransformThresholdKeyword { get; set; }
    public bool? TransformTargetKeyword { get; set; }
    public bool? UseHeuristicsToSetTargetKeyword { get; set; }
    public bool? InjectUserAddedAttributesToRulesMetadataKeyword { get; set; }
    public bool? InjectRuleIdToRulesMetadataKeyword { get; set; }
    public bool? InjectRuleUrlToRulesMetadataKeyword { get; set; }
    public bool? InjectCategoryToRulesMetadataKeyword { get; set; }
    public bool? InjectExtractedReferencesToRulesMetadataKeyword { get; set; }
    public bool? TransformExternalNetToAny { get; set; }

    /// <summary>
    /// These ten values match UpdateIndicatorsAlertingSettingsInputDto, including the day count
    /// that the input limits to 7 through 356.
    /// </summary>
    public bool? IndicatorsAlertingIsEnabled { get; set; }
    public bool? AlertOnOutboundConnectionsToMaliciousIPs { get; set; }
    public bool? AlertOnInboundConnectionsFromMaliciousIPs { get; set; }
    public bool? AlertOnDNSQueriesToMaliciousFQDNs { get; set; }
    public bool? AlertOnHttpRequestsToMaliciousFQDNs { get; set; }
    public bool? AlertOnTlsConnectionsToMaliciousFQDNs { get; set; }
    public bool? AlertOnMaliciousFilesDownloads { get; set; }
    public bool? AlertOnMaliciousFilesUploads { get; set; }
    public bool? DeleteExpiredIndicators { get; set; }
    public int? DeleteExpiredIndicatorsAfter { get; set; }

    /// <summary>
    /// Neither UpdateIdsRulesTransformationSettingsInputDto nor
    /// UpdateIndicatorsAlertingSettingsInputDto carries this pair.
    /// </summary>
    public bool? DeleteExpiredRules { get; set; }
    public int? DeleteExpiredRulesAfter { get; set; }
}
