/*
 * Exposes JSON endpoints under api/v1/Settings for managing feeds, exports, app settings, the AWS
 * connector and API keys. Each action awaits one call on an injected service and turns the
 * returned service response into the action result with ToApiResponseResult. A few actions check
 * input first and return 400 themselves without calling a service: feed updates reject two
 * revision-status pairs, setting updates accept only known setting names, and AWS connector write
 * actions require a license. The only shared state is the three services and the AppConfig read in
 * the constructor, and no action depends on another having been called first.
 */
using BrameRix.Infrastructure.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using BrameRix.Services.SettingsService;
using BrameRix.Services.FeedService;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Helpers;
using SettingsDtos = BrameRix.Dtos.SettingsDto;
using ClusterDtos = BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.Filters;
using BrameRix.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrameRix.Controllers
{
    /// <summary>
    /// The [controller] token takes the class name without its "Controller" suffix, so every route
    /// below starts with api/v1/Settings. The class-level Authorize requires an authenticated user
    /// for every action. An action-level policy is an extra requirement on top of that, not a
    /// replacement for it.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// Backs feed reads and edits, exports, license details, app settings and API keys; most
        /// actions in this controller go through it.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Used only for the two feed operations that fetch from outside the stored data:
        /// downloading updates and verifying a new feed.
        /// </summary>
        private readonly IFeedService _feedService;
        /// <summary>
        /// Serves all AWS connector actions; the write actions reach it only after the license
        /// check passes.
        /// </summary>
        private readonly IAWSConnectorService _awsConnectorService;
        /// <summary>
        /// Read by the AWS connector write actions to get the license type and the licensed AWS
        /// region count.
        /// </summary>
        private readonly AppConfig _appConfig;

        public SettingsController(ISettingsService settingsService, IFeedService feedService, IAWSConnectorService awsConnectorService, IOptions<AppConfig> options)
        {
            _settingsService = settingsService;
            _feedService = feedService;
            _awsConnectorService = awsConnectorService;
            // IOptions<T> computes its Value once for the application's lifetime, so configuration
            // changes after startup are not seen here.
            _appConfig = options.Value;
        }

        #region Feeds Endpoints
        [HttpGet("feeds")]
        [Authorize(Policy = "Feeds.View")]
        public async Task<ActionResult> GetFeedsAsync()
        {
            var feeds = await _settingsService.GetFeedsAsync();

            // Passes the service's status and data through unchanged; the controller adds no
            // mapping of its own.
            return feeds.ToApiResponseResult();
        }

        /// <summary>
        /// Shares its method name with the list action above; routing picks between them by the
        /// "feeds/{id}" template, not by the C# overload.
        /// </summary>
        [HttpGet("feeds/{id}")]
        [Authorize(Policy = "Feeds.View")]
        public async Task<ActionResult> GetFeedsAsync(long id)
        {
            var feed = await _settingsService.GetFeedAsync(id);

            return feed.ToApiResponseResult();
        }

        /// <summary>
        /// Enable and disable call the same service method and differ only in the FeedStatus value
        /// they pass. Both need only the Feeds.Update policy.
        /// </summary>
        [HttpPost("feeds/{id}/enable")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> EnableFeedAsync(long id)
        {
            var response = await _settingsService.SetFeedStatusAsync(id, Models.FeedStatus.Enabled);

            return response.ToApiResponseResult();
        }

        [HttpPost("feeds/{id}/disable")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> DisableFeedAsync(long id)
        {
            var response = await _settingsService.SetFeedStatusAsync(id, Models.FeedStatus.Disabled);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Takes the feed id from the route and the new settings from the body.
        /// </summary>
        [HttpPost("feeds/{id}/update")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> UpdateFeedAsync(long id, [FromBody] SettingsDtos.Feeds.UpdateFeedInputDto input)
        {
            // Both checks compare the two revision-status strings exactly and case-sensitively, so
            // "enabled" in lower case does not match here and goes on to the service. For example,
            // New="Enabled" with Current="Enabled" is rejected by this branch. New="Enabled" with
            // Current="Disabled" reaches the service.
            if (input.StatusForNewRuleRev == "Enabled" && input.StatusForCurrentRuleRev == "Enabled")
            {
                return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Error: You can not set both New Revision Status & Current Revision Status to \"Enabled\", IDS will not load two revisions of the same signature ID (SID) at the same time."));
            }
            else if (input.StatusForNewRuleRev == "KeepCurrentStatus" && input.StatusForCurrentRuleRev == "Enabled")
            {
                // This pair is rejected because keeping the current status could leave an
                // already-enabled new revision enabled alongside the current one.
                // New="KeepCurrentStatus" with any Current value other than "Enabled" passes.
                return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, "Error: You can not set New Revision Status to \"Keep Current Status\" and Current Revision Status to \"Enabled\" , This will potentialy result in two Signatures with same SID and different revision to be enabled in the same time and IDS wont allow it."));
            }

            // Runs only when neither rejected pair matched, so the service never receives either
            // of the two blocked combinations from this action.
            var response = await _settingsService.UpdateFeedAsync(id, input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Goes through the feed service rather than the settings service, unlike the other feed
        /// reads and edits.
        /// </summary>
        [HttpPost("feeds/{id}/downloadFeedUpdates")]
        [Authorize(Policy = "Feeds.Update")]
        public async Task<ActionResult> DownloadFeedUpdatesAsync(long id)
        {
            var response = await _feedService.DownloadFeedUpdatesAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Deletion uses POST on a "/delete" sub-path instead of the HTTP DELETE verb, as do the
        /// export and AWS connector deletes below.
        /// </summary>
        [HttpPost("feeds/{id}/delete")]
        [Authorize(Policy = "Feeds.Delete")]
        public async Task<ActionResult> DeleteFeedAsync(long id)
        {
            var response = await _settingsService.DeleteFeedAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Takes the same input DTO as addNewFeed but sends it to the feed service. Nothing in this
        /// controller requires verifyNewFeed to be called before addNewFeed.
        /// </summary>
        [HttpPost("feeds/verifyNewFeed")]
        [Authorize(Policy = "Feeds.Create")]
        public async Task<ActionResult> VerifyNewFeedAsync([FromBody] SettingsDtos.Feeds.addNewFeedInputDto input)
        {
            var response = await _feedService.VerifyNewFeedAsync(input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Adds the feed through the settings service directly, with no verification step in this
        /// action.
        /// </summary>
        [HttpPost("feeds/addNewFeed")]
        [Authorize(Policy = "Feeds.Create")]
        public async Task<ActionResult> AddNewFeedAsync([FromBody] SettingsDtos.Feeds.addNewFeedInputDto input)
        {
            var response = await _settingsService.AddNewFeedAsync(input);

            return response.ToApiResponseResult();
        }
        #endregion

        #region Exports Endpoints
        [HttpGet("exports")]
        [Authorize(Policy = "Exports.View")]
        public async Task<ActionResult> GetExportsAsync()
        {
            var response = await _settingsService.GetExportsAsync();

            return response.ToApiResponseResult();
        }

        [HttpGet("exports/{id}")]
        [Authorize(Policy = "Exports.View")]
        public async Task<ActionResult> GetExportAsync(long id)
        {
            var response = await _settingsService.GetExportAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Add and update take the same ExportInputDto; update also takes the target id from the
        /// route.
        /// </summary>
        [HttpPost("exports/add")]
        [Authorize(Policy = "Exports.Create")]
        public async Task<ActionResult> AddExportAsync([FromBody] SettingsDtos.ExportsDtos.ExportInputDto input)
        {
            var response = await _settingsService.AddExportAsync(input);

            return response.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/update")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> UpdateExportAsync(long id, [FromBody] SettingsDtos.ExportsDtos.ExportInputDto input)
        {
            var response = await _settingsService.UpdateExportAsync(id, input);

            return response.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/delete")]
        [Authorize(Policy = "Exports.Delete")]
        public async Task<ActionResult> DeleteExportAsync(long id)
        {
            var response = await _settingsService.DeleteExportAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Enable and disable differ only in the bool they pass to UpdateExportStatusAsync: true
        /// for enable, false for disable.
        /// </summary>
        [HttpPost("exports/{id}/enable")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> EnableExportAsync(long id)
        {
            var response = await _settingsService.UpdateExportStatusAsync(id, true);

            return response.ToApiResponseResult();
        }

        [HttpPost("exports/{id}/disable")]
        [Authorize(Policy = "Exports.Update")]
        public async Task<ActionResult> DisableExportAsync(long id)
        {
            var response = await _settingsService.UpdateExportStatusAsync(id, false);

            return response.ToApiResponseResult();
        }
        #endregion

        #region Miscellaneous Endpoints
        /// <summary>
        /// Has no action-level policy, so any authenticated user may read license details.
        /// </summary>
        [HttpGet("getLicenseDetails")]
        public async Task<ActionResult> GetLicenseDetailsAsync()
        {
            var response = await _settingsService.GetLicenseDetailsAsync();

            return response.ToApiResponseResult();
        }

        [HttpGet("getIdsRulesTransformationSettings")]
        [Authorize(Policy = "IdsRulesTransformationSettings.View")]
        public async Task<ActionResult> GetIdsRulesTransformationSettingsAsync()
        {
            // Passes a one-element list naming the "IdsRulesTransformation" settings to read.
            var appSettingsResponse = await _settingsService.GetAppSettingsAsync(new List<string> {
                "IdsRulesTransformation"
            });

            // On any non-success status, the service's own response is returned as-is and no DTO
            // is built.
            if (appSettingsResponse.StatusCode != ResponseStatus.Success)
                return appSettingsResponse.ToApiResponseResult();

            // Copies only the transformation fields into a fresh DTO. Any other
            // AppSettingsOutputDto members keep their default values in the reply.
            var response = new AppSettingsOutputDto
            {
                TransformRuleAction = appSettingsResponse.Data.TransformRuleAction,
                TransformPriorityKeyword = appSettingsResponse.Data.TransformPriorityKeyword,
                TransformThresholdKeyword = appSettingsResponse.Data.TransformThresholdKeyword,
                TransformTargetKeyword = appSettingsResponse.Data.TransformTargetKeyword,
                UseHeuristicsToSetTargetKeyword = appSettingsResponse.Data.UseHeuristicsToSetTargetKeyword,
                InjectUserAddedAttributesToRulesMetadataKeyword = appSettingsResponse.Data.InjectUserAddedAttributesToRulesMetadataKeyword,
                InjectRuleIdToRulesMetadataKeyword = appSettingsResponse.Data.InjectRuleIdToRulesMetadataKeyword,
                InjectRuleUrlToRulesMetadataKeyword = appSettingsResponse.Data.InjectRuleUrlToRulesMetadataKeyword,
                InjectCategoryToRulesMetadataKeyword = appSettingsResponse.Data.InjectCategoryToRulesMetadataKeyword,
                InjectExtractedReferencesToRulesMetadataKeyword = appSettingsResponse.Data.InjectExtractedReferencesToRulesMetadataKeyword,
                TransformExternalNetToAny = appSettingsResponse.Data.TransformExternalNetToAny,
            };

            // Always answers 200 here. This matches the wrapped status, which the check above has
            // already confirmed is Success.
            return Ok(new ApiResponse<AppSettingsOutputDto>(appSettingsResponse.Success, appSettingsResponse.StatusCode, response));
        }

        /// <summary>
        /// The setting to change is named by the route segment. The body carries every
        /// transformation field, but only the one matching settingName is read.
        /// </summary>
        [HttpPost("updateIdsRulesTransformationSettings/{settingName}")]
        [Authorize(Policy = "IdsRulesTransformationSettings.Update")]
        public async Task<ActionResult> UpdateIdsRulesTransformationSettingsAsync(string settingName, [FromBody] UpdateIdsRulesTransformationSettingsInputDto input)
        {
            // Left unassigned here: every case below either assigns it or returns, which satisfies
            // C#'s definite-assignment rule before the final return.
            ServiceResponse<bool> response;

            // Matching is exact and case-sensitive, so "transformruleaction" falls through to the
            // default 400. The same string is then passed on as the key stored by the service.
            switch (settingName)
            {
                case "TransformRuleAction":
                    // ToString().ToLower() turns a bool such as true into "True" and then "true".
                    // Stored values are therefore lower-case text, whatever the property type.
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformRuleAction.ToString().ToLower());
                    break;
                case "TransformPriorityKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformPriorityKeyword.ToString().ToLower());
                    break;
                case "TransformThresholdKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformThresholdKeyword.ToString().ToLower());
                    break;
                case "TransformTargetKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformTargetKeyword.ToString().ToLower());
                    break;
                case "UseHeuristicsToSetTargetKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.UseHeuristicsToSetTargetKeyword.ToString().ToLower());
                    break;
                case "InjectUserAddedAttributesToRulesMetadataKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectUserAddedAttributesToRulesMetadataKeyword.ToString().ToLower());
                    break;
                case "InjectRuleIdToRulesMetadataKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectRuleIdToRulesMetadataKeyword.ToString().ToLower());
                    break;
                case "InjectRuleUrlToRulesMetadataKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectRuleUrlToRulesMetadataKeyword.ToString().ToLower());
                    break;
                case "InjectCategoryToRulesMetadataKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectCategoryToRulesMetadataKeyword.ToString().ToLower());
                    break;
                case "InjectExtractedReferencesToRulesMetadataKeyword":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.InjectExtractedReferencesToRulesMetadataKeyword.ToString().ToLower());
                    break;
                case "TransformExternalNetToAny":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.TransformExternalNetToAny.ToString().ToLower());
                    break;
                // Rejects names outside this fixed list without calling the service, so this
                // endpoint cannot write arbitrary app settings.
                default:
                    return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown IDS Rules Transformation setting: {settingName}"));
            }

            return response.ToApiResponseResult();
        }

        [HttpGet("getIndicatorsAlertingSettings")]
        [Authorize(Policy = "IndicatorsAlertingSettings.View")]
        public async Task<ActionResult> GetIndicatorsAlertingSettingsAsync()
        {
            // Same read pattern as the transformation settings, with the single name
            // "IndicatorsAlerting".
            var appSettingsResponse = await _settingsService.GetAppSettingsAsync(new List<string> {
                "IndicatorsAlerting"
            });

            // Non-success responses are returned unchanged, before any field is copied.
            if (appSettingsResponse.StatusCode != ResponseStatus.Success)
                return appSettingsResponse.ToApiResponseResult();

            // Only the indicators-alerting fields are filled in; the transformation fields are
            // left at their defaults in this reply.
            var response = new AppSettingsOutputDto
            {
                IndicatorsAlertingIsEnabled = appSettingsResponse.Data.IndicatorsAlertingIsEnabled,
                AlertOnOutboundConnectionsToMaliciousIPs = appSettingsResponse.Data.AlertOnOutboundConnectionsToMaliciousIPs,
                AlertOnInboundConnectionsFromMaliciousIPs = appSettingsResponse.Data.AlertOnInboundConnectionsFromMaliciousIPs,
                AlertOnDNSQueriesToMaliciousFQDNs = appSettingsResponse.Data.AlertOnDNSQueriesToMaliciousFQDNs,
                AlertOnHttpRequestsToMaliciousFQDNs = appSettingsResponse.Data.AlertOnHttpRequestsToMaliciousFQDNs,
                AlertOnTlsConnectionsToMaliciousFQDNs = appSettingsResponse.Data.AlertOnTlsConnectionsToMaliciousFQDNs,
                AlertOnMaliciousFilesDownloads = appSettingsResponse.Data.AlertOnMaliciousFilesDownloads,
                AlertOnMaliciousFilesUploads = appSettingsResponse.Data.AlertOnMaliciousFilesUploads,
                DeleteExpiredIndicators = appSettingsResponse.Data.DeleteExpiredIndicators,
                DeleteExpiredIndicatorsAfter = appSettingsResponse.Data.DeleteExpiredIndicatorsAfter
            };

            return Ok(new ApiResponse<AppSettingsOutputDto>(appSettingsResponse.Success, appSettingsResponse.StatusCode, response));
        }

        /// <summary>
        /// Works like the transformation update: the route segment picks one property from the
        /// body, and that property is written as lower-case text.
        /// </summary>
        [HttpPost("updateIndicatorsAlertingSettings/{settingName}")]
        [Authorize(Policy = "IndicatorsAlertingSettings.Update")]
        public async Task<ActionResult> UpdateIndicatorsAlertingSettingsAsync(string settingName, [FromBody] UpdateIndicatorsAlertingSettingsInputDto input)
        {
            ServiceResponse<bool> response;

            switch (settingName)
            {
                case "IndicatorsAlertingIsEnabled":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.IndicatorsAlertingIsEnabled.ToString().ToLower());
                    break;
                case "AlertOnOutboundConnectionsToMaliciousIPs":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnOutboundConnectionsToMaliciousIPs.ToString().ToLower());
                    break;
                case "AlertOnInboundConnectionsFromMaliciousIPs":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnInboundConnectionsFromMaliciousIPs.ToString().ToLower());
                    break;
                case "AlertOnDNSQueriesToMaliciousFQDNs":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnDNSQueriesToMaliciousFQDNs.ToString().ToLower());
                    break;
                case "AlertOnHttpRequestsToMaliciousFQDNs":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnHttpRequestsToMaliciousFQDNs.ToString().ToLower());
                    break;
                case "AlertOnTlsConnectionsToMaliciousFQDNs":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnTlsConnectionsToMaliciousFQDNs.ToString().ToLower());
                    break;
                case "AlertOnMaliciousFilesDownloads":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnMaliciousFilesDownloads.ToString().ToLower());
                    break;
                case "AlertOnMaliciousFilesUploads":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.AlertOnMaliciousFilesUploads.ToString().ToLower());
                    break;
                case "DeleteExpiredIndicators":
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredIndicators.ToString().ToLower());
                    break;
                case "DeleteExpiredIndicatorsAfter":
                    // The null-conditional ?. skips both ToString and ToLower when the value is
                    // null, so null is passed to the service instead of throwing.
                    response = await _settingsService.UpdateAppSettingAsync(settingName, input.DeleteExpiredIndicatorsAfter?.ToString().ToLower());
                    break;
                default:
                    // Any name not in this list returns 400 and nothing is written.
                    return StatusCode(400, new ApiResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown app setting: {settingName}"));
            }

            return response.ToApiResponseResult();
        }

        #region AWS Connector

        /// <summary>
        /// Read actions in this region have no license check and no PreventInDemoMode, so listing
        /// works even when the connector is unlicensed.
        /// </summary>
        [HttpGet("awsConnector/awsCredentials")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSCredentialsAsync()
        {
            var response = await _awsConnectorService.GetAWSCredentialsAsync();

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Write actions carry PreventInDemoMode and the license check below, together with their
        /// policy.
        /// </summary>
        [HttpPost("awsConnector/awsCredentials/add")]
        [Authorize(Policy = "AWSConnector.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddAwsCredentialAsync([FromBody] AddAWSCredentialInputDto input)
        {
            // Requires both an Enterprise license and a licensed region count above zero.
            // Enterprise with 0 regions is rejected, and a non-Enterprise license with 5 regions
            // is also rejected. The check runs before the service call, so nothing is stored when
            // it fails.
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.AddAwsCredentialAsync(input);

            return response.ToApiResponseResult();
        }

        [HttpPost("awsConnector/awsCredentials/{id}/delete")]
        [Authorize(Policy = "AWSConnector.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteAwsCredentialAsync(long id)
        {
            // The same license gate is repeated in each connector write action; it is not shared
            // through a filter.
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.DeleteAwsCredentialAsync(id);

            return response.ToApiResponseResult();
        }

        [HttpPost("awsConnector/awsCredentials/{id}/update")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateAwsCredentialAsync(long id, [FromBody] UpdateAWSCredentialInputDto input)
        {
            // Gated like add and delete, so credentials can't be changed while unlicensed even if
            // they already exist.
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.UpdateAwsCredentialAsync(id, input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Lists regions with only the View policy and no license check.
        /// </summary>
        [HttpGet("awsConnector/awsRegions")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSRegionsAsync()
        {
            var response = await _awsConnectorService.GetAWSRegionsAsync();

            return response.ToApiResponseResult();
        }

        [HttpGet("awsConnector/awsExports")]
        [Authorize(Policy = "AWSConnector.View")]
        public async Task<ActionResult> GetAWSExportsAsync()
        {
            var response = await _awsConnectorService.GetAWSExportsAsync();

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Creating an export needs the Create policy, PreventInDemoMode and the license gate, in
        /// addition to the class-level authentication.
        /// </summary>
        [HttpPost("awsConnector/awsExports/add")]
        [Authorize(Policy = "AWSConnector.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddAwsExportAsync([FromBody] AddAWSExportInputDto input)
        {
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.AddAwsExportAsync(input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Reuses AddAWSExportInputDto for updates; the export to change comes from the route id.
        /// </summary>
        [HttpPost("awsConnector/awsExports/{id}/update")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateAwsExportAsync(long id, [FromBody] AddAWSExportInputDto input)
        {
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.UpdateAwsExportAsync(id, input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Delete is license-gated too, so exports already stored can't be removed while
        /// unlicensed.
        /// </summary>
        [HttpPost("awsConnector/awsExports/{id}/delete")]
        [Authorize(Policy = "AWSConnector.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteAwsExportAsync(long id)
        {
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.DeleteAwsExportAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Running an export is authorized under the Update policy, not a separate run policy, and
        /// is license-gated like the other write actions.
        /// </summary>
        [HttpPost("awsConnector/awsExports/{id}/run")]
        [Authorize(Policy = "AWSConnector.Update")]
        [PreventInDemoMode]
        public async Task<ActionResult> RunAwsExportAsync(long id)
        {
            if (_appConfig.GetLicenseType() != LicenseType.Enterprise || _appConfig.GetLicensedAwsRegionsCount() <= 0)
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "This action is not allowed because AWS Connector is unlicensed."));

            var response = await _awsConnectorService.RunAwsExportAsync(id);

            return response.ToApiResponseResult();
        }

        #endregion
        #endregion

        #region API Keys Management Endpoints
        /// <summary>
        /// API key routes use HTTP verbs to pick the operation. GET, PUT and DELETE on
        /// "apiKeys/{id}" are told apart by verb, not by a path suffix as in the sections above.
        /// </summary>
        [HttpGet("apiKeys")]
        [Authorize(Policy = "APIKeys.View")]
        public async Task<ActionResult> GetApiKeysAsync()
        {
            var response = await _settingsService.GetApiKeysAsync();

            return response.ToApiResponseResult();
        }

        [HttpGet("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.View")]
        public async Task<ActionResult> GetApiKeyAsync(long id)
        {
            var response = await _settingsService.GetApiKeyAsync(id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Creation is a POST to the collection path, with the input in the body.
        /// </summary>
        [HttpPost("apiKeys")]
        [Authorize(Policy = "APIKeys.Create")]
        public async Task<ActionResult> CreateApiKeyAsync([FromBody] SettingsDtos.ApiKeysDtos.CreateApiKeyInputDto input)
        {
            var response = await _settingsService.CreateApiKeyAsync(input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// PUT replaces the key's settings with UpdateApiKeyInputDto; the id comes from the route.
        /// </summary>
        [HttpPut("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.Update")]
        public async Task<ActionResult> UpdateApiKeyAsync(long id, [FromBody] SettingsDtos.ApiKeysDtos.UpdateApiKeyInputDto input)
        {
            var response = await _settingsService.UpdateApiKeyAsync(id, input);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Uses the DELETE verb directly, unlike the POST ".../delete" routes used for feeds,
        /// exports and AWS items.
        /// </summary>
        [HttpDelete("apiKeys/{id}")]
        [Authorize(Policy = "APIKeys.Delete")]
        public async Task<ActionResult> DeleteApiKeyAsync(long id)
        {
            var response = await _settingsService.DeleteApiKeyAsync(id);

            return response.ToApiResponseResult();
        }
        #endregion
    }
}
