/*
 * Holds the string keys for settings, grouped in nested static classes named like the group
 * constants in SettingsGroups. Every key's text is identical to its constant's name. Because they
 * are const, these strings are copied into each calling assembly at compile time, so a changed
 * value reaches callers only once they are recompiled.
 */
namespace BrameRix.Services.SettingsService;

public static class SettingNames
{
    /// <summary>
    /// Three timeout keys, each ending in Seconds; this class name matches the nameof-derived
    /// ClusterOperations group constant.
    /// </summary>
    public static class ClusterOperations
    {
        public const string PackageManagerTaskTimeoutSeconds = "PackageManagerTaskTimeoutSeconds";
        public const string QuickOperationTimeoutSeconds = "QuickOperationTimeoutSeconds";
        public const string LongOperationTimeoutSeconds = "LongOperationTimeoutSeconds";
    }

    /// <summary>
    /// The matching group constant is the lowercase literal "generic", so it differs in case from
    /// this class name.
    /// </summary>
    public static class Generic
    {
        public const string AppUpdatesCheckResults = "AppUpdatesCheckResults";
    }

    /// <summary>
    /// The keys DeleteExpiredRules and DeleteExpiredRulesAfter pair up by name, like the two
    /// DeleteExpiredIndicators keys below.
    /// </summary>
    public static class IdsRulesManagement
    {
        public const string DeleteExpiredRules = "DeleteExpiredRules";
        public const string DeleteExpiredRulesAfter = "DeleteExpiredRulesAfter";
    }

    /// <summary>
    /// Eleven keys, mostly Transform and Inject prefixes; the group name comes from nameof, so it
    /// equals this class name.
    /// </summary>
    public static class IdsRulesTransformation
    {
        public const string TransformRuleAction = "TransformRuleAction";
        public const string TransformPriorityKeyword = "TransformPriorityKeyword";
        public const string TransformThresholdKeyword = "TransformThresholdKeyword";
        public const string TransformTargetKeyword = "TransformTargetKeyword";
        public const string UseHeuristicsToSetTargetKeyword = "UseHeuristicsToSetTargetKeyword";
        public const string InjectUserAddedAttributesToRulesMetadataKeyword = "InjectUserAddedAttributesToRulesMetadataKeyword";
        public const string InjectRuleIdToRulesMetadataKeyword = "InjectRuleIdToRulesMetadataKeyword";
        public const string InjectRuleUrlToRulesMetadataKeyword = "InjectRuleUrlToRulesMetadataKeyword";
        public const string InjectCategoryToRulesMetadataKeyword = "InjectCategoryToRulesMetadataKeyword";
        public const string InjectExtractedReferencesToRulesMetadataKeyword = "InjectExtractedReferencesToRulesMetadataKeyword";
        public const string TransformExternalNetToAny = "TransformExternalNetToAny";
    }

    /// <summary>
    /// Ten keys; IndicatorsAlertingIsEnabled repeats the group name, and the remaining keys share
    /// Alert or Delete prefixes.
    /// </summary>
    public static class IndicatorsAlerting
    {
        public const string IndicatorsAlertingIsEnabled = "IndicatorsAlertingIsEnabled";
        public const string AlertOnOutboundConnectionsToMaliciousIPs = "AlertOnOutboundConnectionsToMaliciousIPs";
        public const string AlertOnInboundConnectionsFromMaliciousIPs = "AlertOnInboundConnectionsFromMaliciousIPs";
        public const string AlertOnDNSQueriesToMaliciousFQDNs = "AlertOnDNSQueriesToMaliciousFQDNs";
        public const string AlertOnHttpRequestsToMaliciousFQDNs = "AlertOnHttpRequestsToMaliciousFQDNs";
        public const string AlertOnTlsConnectionsToMaliciousFQDNs = "AlertOnTlsConnectionsToMaliciousFQDNs";
        public const string AlertOnMaliciousFilesDownloads = "AlertOnMaliciousFilesDownloads";
        public const string AlertOnMaliciousFilesUploads = "AlertOnMaliciousFilesUploads";
        public const string DeleteExpiredIndicators = "DeleteExpiredIndicators";
        public const string DeleteExpiredIndicatorsAfter = "DeleteExpiredIndicatorsAfter";
    }
}
