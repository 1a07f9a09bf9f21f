/*
 * Declares the asynchronous contract for the server's settings operations, covering
 * threat-intelligence feeds, grouped application settings, license details, exports and API keys,
 * and holds the string constants that name setting groups and individual settings. Every operation
 * returns a ServiceResponse wrapper, so callers read the outcome from it. Records are addressed by
 * a long id. SettingsGroups supplies the group names, and the nested classes of SettingNames
 * supply the setting names within each group.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.SettingsService;

/// <summary>
/// Feed members pass typed DTOs in and out, except GetOutdatedFeedsAsync, which returns Feed model
/// entities directly.
/// </summary>
public interface ISettingsService
{
    Task<ServiceResponse<ICollection<FeedOutputDto>>> GetFeedsAsync();
    Task<ServiceResponse<FeedOutputDto>> GetFeedAsync(long id);
    /// <summary>
    /// Changes only the status of the feed with this id, leaving its other fields to
    /// UpdateFeedAsync.
    /// </summary>
    Task<ServiceResponse<bool>> SetFeedStatusAsync(long id, FeedStatus newStatus);
    Task<ServiceResponse<bool>> UpdateFeedAsync(long id, UpdateFeedInputDto input);
    Task<ServiceResponse<bool>> DeleteFeedAsync(long id);
    Task<ServiceResponse<bool>> AddNewFeedAsync(addNewFeedInputDto input);
    Task<ServiceResponse<ICollection<Feed>>> GetOutdatedFeedsAsync();
    Task<ServiceResponse<bool>> SetFeedAsUpdatedAsync(long id, string lastDownloadedFeedContentHash);
    
    /// <summary>
    /// The group filter is optional and defaults to null, so callers may omit it.
    /// </summary>
    Task<ServiceResponse<AppSettings>> GetAppSettingsAsync(ICollection<string> settingsGroupsNames = null);
    /// <summary>
    /// Targets one setting by name alone, while UpdateAppSettingsAsync takes a group plus
    /// name-to-value pairs. A dictionary cannot hold a setting name twice in one call.
    /// </summary>
    Task<ServiceResponse<bool>> UpdateAppSettingAsync(string settingName, string settingValue);
    Task<ServiceResponse<bool>> UpdateAppSettingsAsync(string group, IReadOnlyDictionary<string, string> settings);
    Task<ServiceResponse<LicenseOutputDto>> GetLicenseDetailsAsync();

    /// <summary>
    /// Add and update return the resulting ExportOutputDto, while delete and status changes report
    /// only a bool.
    /// </summary>
    Task<ServiceResponse<ICollection<ExportOutputDto>>> GetExportsAsync();
    Task<ServiceResponse<ExportOutputDto>> GetExportAsync(long id);
    Task<ServiceResponse<ExportOutputDto>> AddExportAsync(ExportInputDto input);
    Task<ServiceResponse<ExportOutputDto>> UpdateExportAsync(long id, ExportInputDto input);
    Task<ServiceResponse<bool>> DeleteExportAsync(long id);
    /// <summary>
    /// Toggles the enabled flag of one export without needing a full ExportInputDto.
    /// </summary>
    Task<ServiceResponse<bool>> UpdateExportStatusAsync(long id, bool enabled);

    /// <summary>
    /// Creation and update take separate input DTOs, and both return the key's output DTO.
    /// </summary>
    Task<ServiceResponse<ICollection<ApiKeyOutputDto>>> GetApiKeysAsync();
    Task<ServiceResponse<ApiKeyOutputDto>> GetApiKeyAsync(long id);
    Task<ServiceResponse<ApiKeyOutputDto>> CreateApiKeyAsync(CreateApiKeyInputDto input);
    Task<ServiceResponse<ApiKeyOutputDto>> UpdateApiKeyAsync(long id, UpdateApiKeyInputDto input);
    Task<ServiceResponse<bool>> DeleteApiKeyAsync(long id);
}

/// <summary>
/// Each constant's value spells its member name exactly, so renaming a member leaves the string
/// that callers pass unchanged, while editing the literal changes it.
/// </summary>
public static class SettingNames
{
    public static class IdsRulesManagement
    {
        public const string DeleteExpiredRules = "DeleteExpiredRules";
        /// <summary>
        /// Pairs with DeleteExpiredRules above, following the same pattern as the two
        /// indicator-expiry settings.
        /// </summary>
        public const string DeleteExpiredRulesAfter = "DeleteExpiredRulesAfter";
    }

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

    public static class License
    {
        /// <summary>
        /// The value is the bare word "Key", which stays distinct only together with its group.
        /// </summary>
        public const string Key = "Key";
    }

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
        /// <summary>
        /// Pairs with DeleteExpiredIndicators, as the rules-management pair does.
        /// </summary>
        public const string DeleteExpiredIndicatorsAfter = "DeleteExpiredIndicatorsAfter";
    }

    public static class ClusterOperations
    {
        /// <summary>
        /// Each of these three names ends in Seconds, giving the unit of its timeout.
        /// </summary>
        public const string PackageManagerTaskTimeoutSeconds = "PackageManagerTaskTimeoutSeconds";
        public const string QuickOperationTimeoutSeconds = "QuickOperationTimeoutSeconds";
        public const string LongOperationTimeoutSeconds = "LongOperationTimeoutSeconds";
    }

    public static class Generic
    {
        public const string AppUpdatesCheckResults = "AppUpdatesCheckResults";
    }

    public static class Telemetry
    {
        public const string CheckForUpdatesEnabled = "CheckForUpdatesEnabled";
        public const string TelemetryEnabled = "TelemetryEnabled";
        public const string InstanceId = "InstanceId";
    }
}

/// <summary>
/// Group names are kept separate from setting names, so a setting's group comes from here and its
/// name from the matching nested class of SettingNames.
/// </summary>
public static class SettingsGroups
{
    public const string IndicatorsAlerting = "IndicatorsAlerting";
    public const string IdsRulesTransformation = "IdsRulesTransformation";
    public const string IdsRulesManagement = "IdsRulesManagement";
    /// <summary>
    /// Unlike the other groups, this value is lowercase ("generic") and so differs from its member
    /// name. Use the constant rather than retyping the class name.
    /// </summary>
    public const string Generic = "generic";
    public const string ClusterOperations = "ClusterOperations";
    public const string Telemetry = "Telemetry";
    public const string License = "License";
}
