/*
 * Handles what sensors call: a liveness probe, heartbeats, and downloads of detection rules,
 * reputation category, indicator and rule files, and dataset indicator and rule files. All these
 * actions allow anonymous calls, so no sign-in is needed and any check on the caller is left to
 * the host service. Each action calls one host service method and turns its ResponseStatus into an
 * HTTP code in the same order: BadRequest, NotFound, BackendError, then success. The file actions
 * send no error text, and on success they send InlineBody when it is set or else stream
 * ContentStream as text/plain.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace BrameRix.Controllers {

    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class HostsController : ControllerBase {

        private readonly IHostService _hostService;
        /// <summary>
        /// Read once at construction from IOptions; only the IDS rules action uses it, for the
        /// Retry-After value.
        /// </summary>
        private readonly AppConfig _appConfig;

        public HostsController(IHostService hostService, IOptions<AppConfig> appConfig) {
            _hostService = hostService;
            _appConfig = appConfig.Value;
        }

        /// <summary>
        /// A liveness check that makes no service call and always answers 200 with a fixed message.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("testapi")]
        public ActionResult HostApiTestAsync() {
            return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, "API IS WORKING!"));
        }

        /// <summary>
        /// The service status picks the HTTP code, and the ApiResponse wrapper carries Success,
        /// StatusCode and the error text in the JSON body.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("heartbeat")]
        public async Task<ActionResult> HandleHostHeartbeatAsync([FromBody] HostHeartbeatInputDto input) {

            var hostHeartbeatResponse = await _hostService.HandleHostHeartbeatAsync(input);

            if (hostHeartbeatResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400, new ApiResponse<bool>(hostHeartbeatResponse.Success, hostHeartbeatResponse.StatusCode, hostHeartbeatResponse.ErrorSummary));
            }

            if (hostHeartbeatResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound(new ApiResponse<bool>(hostHeartbeatResponse.Success, hostHeartbeatResponse.StatusCode, hostHeartbeatResponse.ErrorSummary));
            }

            // Unlike the other failure branches, the 500 reply also carries the service's Data
            // next to the error summary.
            if (hostHeartbeatResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500, new ApiResponse<bool>(hostHeartbeatResponse.Success, hostHeartbeatResponse.StatusCode, hostHeartbeatResponse.ErrorSummary, hostHeartbeatResponse.Data));
            }

            // Any status not listed above falls through to 200 with the service's Data, not only
            // Ok.
            return Ok(new ApiResponse<bool>(hostHeartbeatResponse.Success, hostHeartbeatResponse.StatusCode, hostHeartbeatResponse.Data));
        }

        [AllowAnonymous]
        [HttpPost("suricata/getIDSRules")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataIDSRulesAsync([FromBody] HostRulesInputDto input) {

            var getInstanceIdsRulesResponse = await _hostService.GetInstanceIDSRulesAsync(input);

            // Errors here send only a status code with no text, so a sensor cannot read a reason
            // from the body.
            if (getInstanceIdsRulesResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }

            // An empty string is passed, so the 404 goes out with an empty body.
            if (getInstanceIdsRulesResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }

            if (getInstanceIdsRulesResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            // While the rule set is still being built, the sensor gets 202 Accepted, and the
            // Retry-After header tells it how many seconds to wait before asking again. For
            // example, a setting of 30 sends Retry-After: 30, along with any InlineBody the
            // service filled. This check must stay above the InlineBody check, or an in-progress
            // reply that has a body would go out as 200.
            if (getInstanceIdsRulesResponse.StatusCode == ResponseStatus.IDSRulesCompilationUnderProcess) {
                Response.Headers.RetryAfter = _appConfig.AdvancedSettings.GeneratedPayloadRetryAfterSeconds.ToString();
                return StatusCode(202, getInstanceIdsRulesResponse.Data.InlineBody);
            }

            // A non-null InlineBody takes precedence; when it is null, ContentStream is passed to
            // File without a null check.
            if (getInstanceIdsRulesResponse.Data.InlineBody != null) {
                return Ok(getInstanceIdsRulesResponse.Data.InlineBody);
            }

            // File streams the content as text/plain and disposes the stream once the response is
            // written.
            return File(getInstanceIdsRulesResponse.Data.ContentStream!, "text/plain");
        }

        [AllowAnonymous]
        [HttpPost("suricata/getIPrepCategories")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataIPrepCategoriesFileAsync([FromBody] HostRulesInputDto input) {

            // The same mapping as the IDS rules action but with no 202 case, so any other status
            // goes to the body branches.
            var getHostSuricataIPrepCategoriesFileResponse = await _hostService.GetHostSuricataIPrepCategoriesFileAsync(input);

            if (getHostSuricataIPrepCategoriesFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataIPrepCategoriesFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataIPrepCategoriesFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            if (getHostSuricataIPrepCategoriesFileResponse.Data.InlineBody != null) {
                return Ok(getHostSuricataIPrepCategoriesFileResponse.Data.InlineBody);
            }

            return File(getHostSuricataIPrepCategoriesFileResponse.Data.ContentStream!, "text/plain");
        }

        /// <summary>
        /// score is an optional route segment that binds to 0 when left out: /getIPrepIndicators
        /// gives 0 and /getIPrepIndicators/50 gives 50. As a ulong, a negative value fails binding,
        /// and [ApiController] answers 400 before the action runs. The value is then cast to long
        /// for the service.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("suricata/getIPrepIndicators/{score?}")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataIPrepIndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0) {

            var getHostSuricataIPrepIndicatorsFileResponse = await _hostService.GetHostSuricataIPrepIndicatorsFileAsync(input, (long)score);

            if (getHostSuricataIPrepIndicatorsFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataIPrepIndicatorsFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataIPrepIndicatorsFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            if (getHostSuricataIPrepIndicatorsFileResponse.Data.InlineBody != null) {
                return Ok(getHostSuricataIPrepIndicatorsFileResponse.Data.InlineBody);
            }

            return File(getHostSuricataIPrepIndicatorsFileResponse.Data.ContentStream!, "text/plain");
        }

        [AllowAnonymous]
        [HttpPost("suricata/getIPrepRules")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataIPrepRulesFileAsync([FromBody] HostRulesInputDto input) {

            // Follows the same status and body flow as the category file action, with no score.
            var getHostSuricataIPrepRulesFileResponse = await _hostService.GetHostSuricataIPrepRulesFileAsync(input);

            if (getHostSuricataIPrepRulesFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataIPrepRulesFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataIPrepRulesFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            if (getHostSuricataIPrepRulesFileResponse.Data.InlineBody != null) {
                return Ok(getHostSuricataIPrepRulesFileResponse.Data.InlineBody);
            }

            return File(getHostSuricataIPrepRulesFileResponse.Data.ContentStream!, "text/plain");
        }

        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsFQDNsIndicators/{score?}")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataDatasetsFQDNsIndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0) {

            // The FQDN and SHA256 dataset actions differ only in the IndicatorType they pass to
            // the shared service method; score is handled as in the reputation indicators action.
            var getHostSuricataDatasetsFQDNsIndicatorsFileResponse = await _hostService.GetHostSuricataDatasetsIndicatorsFileAsync(input, Models.IndicatorType.FQDN, (long)score);

            if (getHostSuricataDatasetsFQDNsIndicatorsFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataDatasetsFQDNsIndicatorsFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataDatasetsFQDNsIndicatorsFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            if (getHostSuricataDatasetsFQDNsIndicatorsFileResponse.Data.InlineBody != null) {
                return Ok(getHostSuricataDatasetsFQDNsIndicatorsFileResponse.Data.InlineBody);
            }

            return File(getHostSuricataDatasetsFQDNsIndicatorsFileResponse.Data.ContentStream!, "text/plain");
        }

        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsSHA256Indicators/{score?}")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataDatasetsSHA256IndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0) {

            // The same shared call as the FQDN action, with IndicatorType.SHA256 and the same
            // score handling.
            var getHostSuricataDatasetsSHA256IndicatorsFileResponse = await _hostService.GetHostSuricataDatasetsIndicatorsFileAsync(input, Models.IndicatorType.SHA256, (long)score);

            if (getHostSuricataDatasetsSHA256IndicatorsFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataDatasetsSHA256IndicatorsFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataDatasetsSHA256IndicatorsFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            if (getHostSuricataDatasetsSHA256IndicatorsFileResponse.Data.InlineBody != null) {
                return Ok(getHostSuricataDatasetsSHA256IndicatorsFileResponse.Data.InlineBody);
            }

            return File(getHostSuricataDatasetsSHA256IndicatorsFileResponse.Data.ContentStream!, "text/plain");
        }

        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsRules")]
        [Produces("text/plain")]
        [PlainTextResponse]
        public async Task<ActionResult> GetHostSuricataDatasetsRulesFileAsync([FromBody] HostRulesInputDto input) {

            var getHostSuricataDatasetsRulesFileResponse = await _hostService.GetHostSuricataDatasetsRulesFileAsync(input);

            if (getHostSuricataDatasetsRulesFileResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400);
            }
            if (getHostSuricataDatasetsRulesFileResponse.StatusCode == ResponseStatus.NotFound) {
                return NotFound("");
            }
            if (getHostSuricataDatasetsRulesFileResponse.StatusCode == ResponseStatus.BackendError) {
                return StatusCode(500);
            }

            // Unlike the other file actions, there is no InlineBody or stream branch here: Data
            // itself is returned with Ok as the response body.
            return Ok(getHostSuricataDatasetsRulesFileResponse.Data);
        }

    }
}
