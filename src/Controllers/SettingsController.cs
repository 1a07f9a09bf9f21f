/*
 * Exposes the console's settings as HTTP endpoints under api/v1/Settings. Each action checks a
 * named authorization policy, may validate or reshape the request, calls one of four injected
 * services and turns that service's result into a response through ToApiResponseResult. Feed,
 * export, app-setting and API-key work goes to ISettingsService; feed downloads and new-feed
 * verification go to IFeedService; cloud credentials and exports go to IAWSConnectorService;
 * licence work goes to ILicenseService. App settings are grouped into named sections and written
 * as string values, so the update actions first turn typed input into lowercase text or number
 * strings. The controller keeps no state beyond the injected services, so its endpoints can be
 * called in any order.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Filters;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.FeedService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers
{
    /// <summary>
    /// Authorize at class level applies to every action, so a caller must be authenticated even
    /// where no policy is named. An action-level Policy adds a permission check on top, and
    /// AllowAnonymous on an action lifts authorization for that action. ApiController binds the DTO
    /// parameters from the JSON body and rejects an invalid model or an unbindable route value with
    /// a 400 before the action runs.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// The services do all of the work; the controller only decides which one handles each
        /// route and what it receives.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly IFeedService _feedService;
        private readonly IAWSConnectorService _awsConnectorService;
        /// <summary>
        /// Besides saving the key, the licence service is queried directly to gate every write
        /// endpoint of the cloud connector.
        /// </summary>
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Used only to record a telemetry preference that failed to save after the licence key
        /// itself was saved.
        /// </summary>
        private readonly ILogger<SettingsController> _logger;
        /// <summary>
        /// All dependencies come from dependency injection and are stored as given, with no null
        /// checks, so a missing registration surfaces when a request first needs this controller.
        /// </summary>
        public SettingsController(ISettingsService settingsService, IFeedService feedService, IAWSConnectorService awsConnectorService, ILicenseService licenseService, ILogger<SettingsController> logger)
        {
            _settingsService = settingsService;
            _feedService = feedService;
            _licenseService = licenseService;
            _awsConnectorService = awsConnectorService;
            _logger = logger;
        }

        #region Feeds Settings
        /// <summary>
        /// Lists all feeds. Only the Feeds.View policy guards it, and the service result is
        /// returned unchanged.
        /// </summary>
        [HttpGet("feeds")]
        [Authorize(Policy = "Feeds.View")]
        public async Task<ActionResult> GetFeedsAsync()
        {
            var result = await _settingsService.GetFeedsAsync();

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Shares its method name with the list action but not its route: the id segment selects
        /// one feed, and a non-numeric id fails binding before the service is called.
        /// </summary>
        [HttpGet("feeds/{id}")]
        [Authorize(Policy = "Feeds.View")]
        public async Task<ActionResult> GetFeedsAsync(long id)
        {
            var result = await _settingsService.GetFeedAsync(id);

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Enable and disable go through the same SetFeedStatusAsync call and differ only in the
        /// FeedStatus value they pass.
        /// </summary>
        [HttpPost("feeds/{id}/enable")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> EnableFeedAsync(long id)
        {
            var result = await _settingsService.SetFeedStatusAsync(id, FeedStatus.Enabled);

            return result.ToApiResponseResult();
        }
        [HttpPost("feeds/{id}/disable")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> DisableFeedAsync(long id)
        {
            var result = await _settingsService.SetFeedStatusAsync(id, FeedStatus.Disabled);

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Changes a feed's options. Two combinations of revision statuses are refused here, before
        /// the service sees them.
        /// </summary>
        [HttpPost("feeds/{id}/update")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> UpdateFeedAsync(long id, UpdateFeedInputDto input)
        {


            // A rule revision that is new and the one it replaces must not both end up enabled.
            // For example, StatusForNewRuleRev "Enabled" with StatusForCurrentRuleRev "Enabled"
            // returns 400 and nothing is saved. The comparison is exact and case-sensitive, so
            // "enabled" in lowercase does not trigger this check.
            if (input.StatusForNewRuleRev == "Enabled" && input.StatusForCurrentRuleRev == "Enabled")
            {
                return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Error: You can not set both New Revision Status & Current Revision Status to \"Enabled\", IDS will not load two revisions of the same signature ID (SID) at the same time."));
            }
            // Keeping the current status for the new revision could leave it enabled next to an
            // enabled current revision, so this pair is refused as well. A pair such as "Enabled"
            // with "Disabled" passes both checks.
            if (input.StatusForNewRuleRev == "KeepCurrentStatus" && input.StatusForCurrentRuleRev == "Enabled")
            {
                return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Error: You can not set New Revision Status to \"Keep Current Status\" and Current Revision Status to \"Enabled\" , This will potentialy result in two Signatures with same SID and different revision to be enabled in the same time and IDS wont allow it."));
            }

            // Reached only when neither forbidden pair matched; any further validation of the
            // input happens in the service.
            var result = await _settingsService.UpdateFeedAsync(id, input);

            return result.ToApiResponseResult();
        }

        /// <summary>
        /// The feed service runs the download, not the settings service, though the policy is the
        /// same Feeds.Update used for editing a feed.
        /// </summary>
        [HttpPost("feeds/{id}/downloadFeedUpdates")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> DownloadFeedUpdatesAsync(long id)
        {
            var result = await _feedService.DownloadFeedUpdatesAsync(id);

            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Deletion is a POST to a delete sub-path rather than an HTTP DELETE, as with exports and
        /// AWS resources; only the API-key endpoints use DELETE.
        /// </summary>
        [HttpPost("feeds/{id}/delete")]
        [Authorize(Policy = "Feeds.Delete")]
        public async Task<ActionResult> DeleteFeedAsync(long id)
        {
            var result = await _settingsService.DeleteFeedAsync(id);

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Verification and creation take the same DTO but reach different services: verification
        /// goes to the feed service and creation to the settings service. Nothing here requires a
        /// verify call before AddNewFeedAsync, so any such ordering is left to the client.
        /// </summary>
        [HttpPost("feeds/verifyNewFeed")]
        [Authorize(Policy = "Feeds.Create")]
        public async Task<ActionResult> VerifyNewFeedAsync(addNewFeedInputDto input)
        {
            var result = await _feedService.VerifyNewFeedAsync(input);

            return result.ToApiResponseResult();
        }

        [HttpPost("feeds/addNewFeed")]
        [Authorize(Policy = "Feeds.Create")]
        public async Task<ActionResult> AddNewFeedAsync(addNewFeedInputDto input)
        {
            var result = await _settingsService.AddNewFeedAsync(input);

            return result.ToApiResponseResult();
        }
        #endregion

        #region Exports
        /// <summary>
        /// Export endpoints are plain pass-throughs to the settings service, each under its own
        /// Exports policy.
        /// </summary>
        [HttpGet("exports")]
        [Authorize(Policy = "Exports.View")]
        public async Task<ActionResult> GetExportsAsync()
        {
            var result = await _settingsService.GetExportsAsync();

            return result.ToApiResponseResult();
        }

        [HttpGet("exports/{id}")]
        [Authorize(Policy = "Exports.View")]
        public async Task<ActionResult> GetExportAsync(long id)
        {
            var result = await _settingsService.GetExportAsync(id);

            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Add and update share ExportInputDto; update also takes the target id from the route.
        /// </summary>
        [HttpPost("exports/add")]
        [Authorize(Policy = "Exports.Create")]
        public async Task<ActionResult> AddExportAsync(ExportInputDto input)
        {
            var result = await _settingsService.AddExportAsync(input);

            return result.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/update")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> UpdateExportAsync(long id, ExportInputDto input)
        {
            var result = await _settingsService.UpdateExportAsync(id, input);

            return result.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/delete")]
        [Authorize(Policy = "Exports.Delete")]
        public async Task<ActionResult> DeleteExportAsync(long id)
        {
            var result = await _settingsService.DeleteExportAsync(id);

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Enable and disable share UpdateExportStatusAsync and differ only in the boolean they
        /// pass.
        /// </summary>
        [HttpPost("exports/{id}/enable")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> EnableExportAsync(long id)
        {
            var result = await _settingsService.UpdateExportStatusAsync(id, true);
            return result.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/disable")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> DisableExportAsync(long id)
        {
            var result = await _settingsService.UpdateExportStatusAsync(id, false);
            return result.ToApiResponseResult();
        }
        #endregion

        #region License Settings
        /// <summary>
        /// No policy is named, so any authenticated caller can read the licence details through the
        /// class-level Authorize alone.
        /// </summary>
        [HttpGet("getLicenseDetails")]
        public async Task<ActionResult> GetLicenseDetailsAsync()
        {
            var result = await _settingsService.GetLicenseDetailsAsync();
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// AllowAnonymous makes this reachable without authentication. It asks the licence service
        /// whether the current licence is valid and returns that result.
        /// </summary>
        [HttpGet("revalidateLicense")]
        [AllowAnonymous]
        public async Task<ActionResult> RevalidateLicenseAsync()
        {
            var result = await _licenseService.LicenseIsValidAsync();
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Saves a new licence key and can also record the usage-statistics choice sent in the same
        /// body. It carries the PreventInDemoMode filter in addition to the License.Update policy.
        /// </summary>
        [HttpPost("updateLicenseKey")]
        [Authorize(Policy = "License.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateLicenseKeyAsync([FromBody] UpdateLicenseKeyInputDto input)
        {
            // The key is saved first. The telemetry preference is touched only when this save
            // succeeds, so a rejected key never changes the telemetry setting.
            var result = await _licenseService.SaveLicenseKeyAsync(input.LicenseKey);

            if (result.Success)
            {

                // attempt saving the state of sharing statistics only
                if (input.ShareUsageStatistics.HasValue)
                {
                    // Writes the same Telemetry section key that UpdateTelemetrySettingsAsync
                    // writes, as the literal strings "true" or "false".
                    var settingsUpdateResult = await _settingsService.UpdateAppSettingsAsync("Telemetry", new Dictionary<string, string>
                    {
                        ["TelemetryEnabled"] = input.ShareUsageStatistics.Value ? "true" : "false"
                    });

                    // A failed telemetry write is only logged as a warning, with the service's
                    // error summary; it does not change the response.
                    if (!settingsUpdateResult.Success)
                    {
                        _logger.LogWarning("The license key was saved but the statistics sharing preference was not: {Error}", settingsUpdateResult.ErrorSummary);
                    }
                }
            }

            // The response reflects the licence save alone. For example, if the key saves but the
            // telemetry update fails, the caller still gets the successful licence result and the
            // failure appears only in the log.
            return result.ToApiResponseResult();
        }
        #endregion

        #region IDS rules managment Settings
        /// <summary>
        /// Reads the IdsRulesTransformation section and returns only its fields, not the whole
        /// settings object.
        /// </summary>
        [HttpGet("getIdsRulesTransformationSettings")]
        [Authorize(Policy = "IdsRulesTransformationSettings.View")]
        public async Task<ActionResult> GetIdsRulesTransformationSettingsAsync()
        {
            var result = await _settingsService.GetAppSettingsAsync(new List<string>() { "IdsRulesTransformation" });

            // A non-success result, such as an error or a missing section, is returned as-is
            // without projection.
            if (result.StatusCode != ResponseStatus.Ok)
            {
                return result.ToApiResponseResult();
            }

            // Copies only the transformation fields into a fresh AppSettingsOutputDto, so fields
            // from other sections stay at their default values in the response. A new
            // transformation setting must be added here and in the update switch below.
            var resultData = new AppSettingsOutputDto()
            {
                TransformRuleAction = result.Data.TransformRuleAction,
                TransformPriorityKeyword = result.Data.TransformPriorityKeyword,
                TransformThresholdKeyword = result.Data.TransformThresholdKeyword,
                TransformTargetKeyword = result.Data.TransformTargetKeyword,
                UseHeuristicsToSetTargetKeyword = result.Data.UseHeuristicsToSetTargetKeyword,
                InjectUserAddedAttributesToRulesMetadataKeyword = result.Data.InjectUserAddedAttributesToRulesMetadataKeyword,
                InjectRuleIdToRulesMetadataKeyword = result.Data.InjectRuleIdToRulesMetadataKeyword,
                InjectRuleUrlToRulesMetadataKeyword = result.Data.InjectRuleUrlToRulesMetadataKeyword,
                InjectCategoryToRulesMetadataKeyword = result.Data.InjectCategoryToRulesMetadataKeyword,
                InjectExtractedReferencesToRulesMetadataKeyword = result.Data.InjectExtractedReferencesToRulesMetadataKeyword,
                TransformExternalNetToAny = result.Data.TransformExternalNetToAny
            };


            // Wrapped in Ok, so the HTTP status is 200, while the body carries the service's
            // Success and StatusCode.
            return Ok(new ApiResponse<AppSettingsOutputDto>(result.Success, result.StatusCode, resultData));
        }
        /// <summary>
        /// Updates exactly one setting: the route's settingName decides which single property of
        /// the body is read and stored, and every other property in the body is ignored.
        /// </summary>
        [HttpPost("updateIdsRulesTransformationSettings/{settingName}")]
        [Authorize(Policy = "IdsRulesTransformationSettings.Update")]
        public async Task<ActionResult> UpdateIdsRulesTransformationSettingsAsync(string settingName, UpdateIdsRulesTransformationSettingsInputDto input)
        {
            ServiceResponse<bool> result;

            // The match is exact and case-sensitive, and the route name is also the stored key.
            // For example, "TransformRuleAction" reads input.TransformRuleAction, while
            // "transformruleaction" falls to the default branch.
            switch (settingName)
            {
                // ToString().ToLower() normalises the value to lowercase text. A boolean true, for
                // instance, becomes "True" and then "true", which matches the "true"/"false"
                // strings written elsewhere in this controller.
                case "TransformRuleAction": result = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformRuleAction.ToString().ToLower()); break;
                case "TransformPriorityKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformPriorityKeyword.ToString().ToLower()); break;
                case "TransformThresholdKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformThresholdKeyword.ToString().ToLower()); break;
                case "TransformTargetKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformTargetKeyword.ToString().ToLower()); break;
                case "UseHeuristicsToSetTargetKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.UseHeuristicsToSetTargetKeyword.ToString().ToLower()); break;
                case "InjectUserAddedAttributesToRulesMetadataKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectUserAddedAttributesToRulesMetadataKeyword.ToString().ToLower()); break;
                case "InjectRuleIdToRulesMetadataKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectRuleIdToRulesMetadataKeyword.ToString().ToLower()); break;
                case "InjectRuleUrlToRulesMetadataKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectRuleUrlToRulesMetadataKeyword.ToString().ToLower()); break;
                case "InjectCategoryToRulesMetadataKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectCategoryToRulesMetadataKeyword.ToString().ToLower()); break;
                case "InjectExtractedReferencesToRulesMetadataKeyword": result = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectExtractedReferencesToRulesMetadataKeyword.ToString().ToLower()); break;
                case "TransformExternalNetToAny": result = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformExternalNetToAny.ToString().ToLower()); break;
                  
                // An unrecognised name returns 400 without any service call, so no setting is
                // written.
                default:
                    {
                        return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Unknown IDS Rules Transformation setting: " + settingName));
                    }
            };

            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Same projection pattern as the transformation read, limited to the two fields of the
        /// IdsRulesManagement section.
        /// </summary>
        [HttpGet("getIdsRulesManagementSettings")]
        [Authorize(Policy = "IdsRulesManagementSettings.View")]
        public async Task<ActionResult> GetIdsRulesManagementSettingsAsync()
        {
            var result = await _settingsService.GetAppSettingsAsync(new List<string>() { "IdsRulesManagement" });

            if (result.StatusCode != ResponseStatus.Ok)
            {
                return result.ToApiResponseResult();
            }

            var resultData = new AppSettingsOutputDto()
            {
                DeleteExpiredRules = result.Data.DeleteExpiredRules,
                DeleteExpiredRulesAfter = result.Data.DeleteExpiredRulesAfter,

            };


            return Ok(new ApiResponse<AppSettingsOutputDto>(result.Success, result.StatusCode, resultData));
        }
        /// <summary>
        /// Same single-setting switch as the transformation update, but with its own policy and
        /// only two accepted names.
        /// </summary>
        [HttpPost("updateIdsRulesManagementSettings/{settingName}")]
        [Authorize(Policy = "IdsRulesManagementSettings.Update")]
        public async Task<ActionResult> UpdateIdsRulesManagementSettingsAsync(string settingName, UpdateIdsRulesManagementSettingsInputDto input)
        {
            ServiceResponse<bool> result;

            switch (settingName)
            {
                case "DeleteExpiredRules": result = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredRules.ToString().ToLower()); break;
                // The null-conditional call passes null through to the service when
                // DeleteExpiredRulesAfter is absent, instead of throwing.
                case "DeleteExpiredRulesAfter": result = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredRulesAfter?.ToString().ToLower()); break;

                default:
                    {
                        return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Unknown IDS Rules Management setting: " + settingName));
                    }
            };

            return result.ToApiResponseResult();
        }
        #endregion

        #region Indicators alerting Settings
        /// <summary>
        /// Projects the IndicatorsAlerting section into its ten fields, leaving all other output
        /// fields at their defaults.
        /// </summary>
        [HttpGet("getIndicatorsAlertingSettings")]
        [Authorize(Policy = "IndicatorsAlertingSettings.View")]
        public async Task<ActionResult> GetIndicatorsAlertingSettingsAsync()
        {
            var result = await _settingsService.GetAppSettingsAsync(new List<string>() { "IndicatorsAlerting" });

            if (result.StatusCode != ResponseStatus.Ok)
            {
                return result.ToApiResponseResult();
            }

            var resultData = new AppSettingsOutputDto()
            {
                IndicatorsAlertingIsEnabled = result.Data.IndicatorsAlertingIsEnabled,
                AlertOnOutboundConnectionsToMaliciousIPs = result.Data.AlertOnOutboundConnectionsToMaliciousIPs,
                AlertOnInboundConnectionsFromMaliciousIPs = result.Data.AlertOnInboundConnectionsFromMaliciousIPs,
                AlertOnDNSQueriesToMaliciousFQDNs = result.Data.AlertOnDNSQueriesToMaliciousFQDNs,
                AlertOnHttpRequestsToMaliciousFQDNs = result.Data.AlertOnHttpRequestsToMaliciousFQDNs,
                AlertOnTlsConnectionsToMaliciousFQDNs = result.Data.AlertOnTlsConnectionsToMaliciousFQDNs,
                AlertOnMaliciousFilesDownloads = result.Data.AlertOnMaliciousFilesDownloads,
                AlertOnMaliciousFilesUploads = result.Data.AlertOnMaliciousFilesUploads,
                DeleteExpiredIndicators = result.Data.DeleteExpiredIndicators,
                DeleteExpiredIndicatorsAfter = result.Data.DeleteExpiredIndicatorsAfter
            };


            return Ok(new ApiResponse<AppSettingsOutputDto>(result.Success, result.StatusCode, resultData));
        }

        /// <summary>
        /// One setting per call, selected by an exact, case-sensitive settingName. An unknown name
        /// gets a 400 that reports it as an unknown app setting.
        /// </summary>
        [HttpPost("updateIndicatorsAlertingSettings/{settingName}")]
        [Authorize(Policy = "IndicatorsAlertingSettings.Update")]
        public async Task<ActionResult> UpdateIndicatorsAlertingSettingsAsync(string settingName, UpdateIndicatorsAlertingSettingsInputDto input)
        {
            ServiceResponse<bool> result;

            switch (settingName)
            {
                case "IndicatorsAlertingIsEnabled": result = await _settingsService.UpdateAppSettingAsync(settingName, input.IndicatorsAlertingIsEnabled.ToString().ToLower()); break;

                case "AlertOnOutboundConnectionsToMaliciousIPs": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnOutboundConnectionsToMaliciousIPs.ToString().ToLower()); break;
                case "AlertOnInboundConnectionsFromMaliciousIPs": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnInboundConnectionsFromMaliciousIPs.ToString().ToLower()); break;


                case "AlertOnDNSQueriesToMaliciousFQDNs": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnDNSQueriesToMaliciousFQDNs.ToString().ToLower()); break;
                case "AlertOnHttpRequestsToMaliciousFQDNs": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnHttpRequestsToMaliciousFQDNs.ToString().ToLower()); break;
                case "AlertOnTlsConnectionsToMaliciousFQDNs": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnTlsConnectionsToMaliciousFQDNs.ToString().ToLower()); break;

                case "AlertOnMaliciousFilesDownloads": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnMaliciousFilesDownloads.ToString().ToLower()); break;
                case "AlertOnMaliciousFilesUploads": result = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnMaliciousFilesUploads.ToString().ToLower()); break;

                case "DeleteExpiredIndicators": result = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredIndicators.ToString().ToLower()); break;
                // As with DeleteExpiredRulesAfter, a missing value reaches the service as null
                // rather than causing an exception here.
                case "DeleteExpiredIndicatorsAfter": result = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredIndicatorsAfter?.ToString().ToLower()); break;

                default:
                    {
                        return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Unknown app setting: " + settingName));
                    }
            };

            return result.ToApiResponseResult();
        }
        #endregion

        #region Advanced Settings
        /// <summary>
        /// Unlike the IDS and indicator reads, the ClusterOperations section is returned as the
        /// service produced it, with no projection.
        /// </summary>
        [HttpGet("getAdvancedSettings")]
        [Authorize(Policy = "AdvancedSettings.View")]
        public async Task<ActionResult> GetAdvancedSettingsAsync()
        {
            var result = await _settingsService.GetAppSettingsAsync(new List<string>() { "ClusterOperations" });
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Partial update of the operation timeouts: only the values present in the body are
        /// written, all in one call for the ClusterOperations section.
        /// </summary>
        [HttpPost("updateAdvancedSettings")]
        [Authorize(Policy = "AdvancedSettings.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateAdvancedSettingsAsync(UpdateAdvancedSettingsInputDto input)
        {
            // Holds only the keys whose values were supplied, so an omitted timeout keeps its
            // stored value.
            var settingsToUpdate = new Dictionary<string, string>();

            if (input.PackageManagerTaskTimeoutSeconds.HasValue)
            {
                // HasValue has already ruled out null; the null-forgiving operator only silences
                // the compiler's nullable warning. A value of 600 is stored as "600".
                settingsToUpdate["PackageManagerTaskTimeoutSeconds"] = input.PackageManagerTaskTimeoutSeconds.ToString()!;
            }

            if (input.QuickOperationTimeoutSeconds.HasValue)
            {
                settingsToUpdate["QuickOperationTimeoutSeconds"] = input.QuickOperationTimeoutSeconds.ToString()!;
            }

            if (input.LongOperationTimeoutSeconds.HasValue)
            {
                settingsToUpdate["LongOperationTimeoutSeconds"] = input.LongOperationTimeoutSeconds.ToString()!;
            }

            // For example, a body with only LongOperationTimeoutSeconds 1800 sends one entry,
            // "LongOperationTimeoutSeconds" with value "1800". A body with no values still makes
            // the call, with an empty dictionary.
            var result = await _settingsService.UpdateAppSettingsAsync("ClusterOperations", settingsToUpdate);
            return result.ToApiResponseResult();
        }
        #endregion

        #region Telemetry Settings

        /// <summary>
        /// Returns the Telemetry section as produced by the service. That section also holds the
        /// flag that UpdateLicenseKeyAsync may write.
        /// </summary>
        [HttpGet("getTelemetrySettings")]
        [Authorize(Policy = "TelemetrySettings.View")]
        public async Task<ActionResult> GetTelemetrySettingsAsync()
        {
            var result = await _settingsService.GetAppSettingsAsync(new List<string>() { "Telemetry" });
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Partial update of the two telemetry flags. A null flag is left unchanged, and a present
        /// flag is stored as the literal "true" or "false".
        /// </summary>
        [HttpPost("updateTelemetrySettings")]
        [Authorize(Policy = "TelemetrySettings.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateTelemetrySettingsAsync(UpdateTelemetrySettingsInputDto input)
        {
            var settingsToUpdate = new Dictionary<string, string>();

            if (input.CheckForUpdatesEnabled.HasValue)
            {
                settingsToUpdate["CheckForUpdatesEnabled"] = input.CheckForUpdatesEnabled.Value ? "true" : "false";
            }

            if (input.TelemetryEnabled.HasValue)
            {
                settingsToUpdate["TelemetryEnabled"] = input.TelemetryEnabled.Value ? "true" : "false";
            }

            // Both flags, when present, are written in one call for the Telemetry section.
            var result = await _settingsService.UpdateAppSettingsAsync("Telemetry", settingsToUpdate);
            return result.ToApiResponseResult();
        }


        #endregion
        #region AWS Connector settings
        /// <summary>
        /// Read endpoints of the cloud connector have no licence check; only the writes below are
        /// gated.
        /// </summary>
        [HttpGet("awsConnector/awsCredentials")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSCredentialsAsync()
        {
            var result = await _awsConnectorService.GetAWSCredentialsAsync();
            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Creating credentials requires a qualifying licence on top of the AWSConnector.Create
        /// policy and the PreventInDemoMode filter.
        /// </summary>
        [HttpPost("awsConnector/awsCredentials/add")]
        [Authorize(Policy = "AWSConnector.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddAwsCredentialAsync(AddAWSCredentialInputDto input)
        {
            // Both conditions must hold: the licence type must be Enterprise, and at least one AWS
            // region must be licensed. For example, an Enterprise licence with zero licensed
            // regions still returns 400, and the service is never called. The same check is
            // repeated in every connector write action, so any change to it must be made in each
            // of them.
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.AddAwsCredentialAsync(input);
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Deletion is gated by the same licence check as creation.
        /// </summary>
        [HttpPost("awsConnector/awsCredentials/{id}/delete")]
        [Authorize(Policy = "AWSConnector.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteAwsCredentialAsync(long id)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.DeleteAwsCredentialAsync(id);
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Updating credentials takes a separate UpdateAWSCredentialInputDto, unlike export
        /// updates, which reuse the add DTO.
        /// </summary>
        [HttpPost("awsConnector/awsCredentials/{id}/update")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateAwsCredentialAsync(long id, UpdateAWSCredentialInputDto input)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.UpdateAwsCredentialAsync(id, input);
            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Lists regions without a licence check.
        /// </summary>
        [HttpGet("awsConnector/awsRegions")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSRegionsAsync()
        {
            var result = await _awsConnectorService.GetAWSRegionsAsync();
            return result.ToApiResponseResult();
        }

        [HttpGet("awsConnector/awsExports")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSExportsAsync()
        {
            var result = await _awsConnectorService.GetAWSExportsAsync();
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Adds a cloud export after the same licence gate.
        /// </summary>
        [HttpPost("awsConnector/awsExports/add")]
        [Authorize(Policy = "AWSConnector.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddAwsExportAsync(AddAWSExportInputDto input)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.AddAwsExportAsync(input);
            return result.ToApiResponseResult();
        }
        /// <summary>
        /// Reuses AddAWSExportInputDto for updates and identifies the target by the route id.
        /// </summary>
        [HttpPost("awsConnector/awsExports/{id}/update")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateAwsExportAsync(long id, AddAWSExportInputDto input)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.UpdateAwsExportAsync(id, input);
            return result.ToApiResponseResult();
        }

        [HttpPost("awsConnector/awsExports/{id}/delete")]
        [Authorize(Policy = "AWSConnector.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteAwsExportAsync(long id)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.DeleteAwsExportAsync(id);
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Running an export is authorised by the AWSConnector.Update policy and passes the same
        /// licence gate before the service runs it.
        /// </summary>
        [HttpPost("awsConnector/awsExports/{id}/run")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> RunAwsExportAsync(long id)
        {
            if (_licenseService.GetLicenseType() != LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
            {
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));
            }

            var result = await _awsConnectorService.RunAwsExportAsync(id);
            return result.ToApiResponseResult();
        }
        #endregion

        #region API Keys Management
        /// <summary>
        /// API-key endpoints use distinct HTTP verbs on one resource path (GET, POST, PUT, DELETE)
        /// instead of the POST sub-paths used elsewhere in this controller.
        /// </summary>
        [HttpGet("apiKeys")]
        [Authorize(Policy = "APIKeys.View")]
        public async Task<ActionResult> GetApiKeysAsync()
        {
            var result = await _settingsService.GetApiKeysAsync();
            return result.ToApiResponseResult();
        }

        [HttpGet("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.View")]
        public async Task<ActionResult> GetApiKeyAsync(long id)
        {
            var result = await _settingsService.GetApiKeyAsync(id);
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Creation is handed entirely to the settings service; the controller adds only the
        /// APIKeys.Create policy.
        /// </summary>
        [HttpPost("apiKeys")]
        [Authorize(Policy = "APIKeys.Create")]
        public async Task<ActionResult> CreateApiKeyAsync(CreateApiKeyInputDto input)
        {
            var result = await _settingsService.CreateApiKeyAsync(input);
            return result.ToApiResponseResult();
        }

        [HttpPut("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.Update")]
        public async Task<ActionResult> UpdateApiKeyAsync(long id, UpdateApiKeyInputDto input)
        {
            var result = await _settingsService.UpdateApiKeyAsync(id, input);
            return result.ToApiResponseResult();
        }

        /// <summary>
        /// Deletion is a true HTTP DELETE with the id taken from the route.
        /// </summary>
        [HttpDelete("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.Delete")]
        public async Task<ActionResult> DeleteApiKeyAsync(long id)
        {
            var result = await _settingsService.DeleteApiKeyAsync(id);
            return result.ToApiResponseResult();
        }
        #endregion
    }
}
