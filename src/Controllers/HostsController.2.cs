/*
 * Handles requests that hosts make without a user login: a test ping, a heartbeat, and downloads
 * of Suricata rule, IP reputation and dataset files. Every action is AllowAnonymous, overriding
 * the class-level Authorize, so any check of the caller rests with the service and the body it
 * receives. Each file action passes a HostRulesInputDto to the host service and maps the result
 * the same way. BadRequest becomes a bare 400, NotFound a 404 with an empty body, and BackendError
 * a bare 500. Every other status becomes a 200 carrying the data as text/plain.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class HostsController : ControllerBase
    {
        private readonly IHostService _hostService;
        public HostsController(IHostService hostService)
        {
            _hostService = hostService;
        }

        /// <summary>
        /// Calls no service and always answers 200 with a fixed message, so it only shows that
        /// routing and the app are up.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("testapi")]
        public ActionResult HostApiTestAsync()
        {
            return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, "API IS WORKING!"));
        }

        [AllowAnonymous]
        [HttpPost("heartbeat")]
        public async Task<ActionResult> HandleHostHeartbeatAsync([FromBody] HostHeartbeatInputDto input)
        {
            var response = await _hostService.HandleHostHeartbeatAsync(input);

            // Error statuses are wrapped with their description, and only BackendError also
            // carries Data. The default arm catches Ok and any status not listed, such as
            // Unauthorized. It answers 200 with the success flag, status and Data, and no
            // description.
            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest, new ApiResponse<bool>(response.Success, response.StatusCode, response.Description)),
                ResponseStatus.NotFound => NotFound(new ApiResponse<bool>(response.Success, response.StatusCode, response.Description)),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError, new ApiResponse<bool>(response.Success, response.StatusCode, response.Description, response.Data)),
                _ => Ok(new ApiResponse<bool>(response.Success, response.StatusCode, response.Data)),
            };
        }

        [AllowAnonymous]
        [HttpPost("suricata/getIDSRules")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataIDSRulesAsync([FromBody] HostRulesInputDto input)
        {
            var response = await _hostService.GetInstanceIDSRulesAsync(input);

            // Any status other than the three listed falls to the default arm and is sent as 200
            // with whatever Data holds.
            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }

        [AllowAnonymous]
        [HttpPost("suricata/getIPrepCategories")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataIPrepCategoriesFileAsync([FromBody] HostRulesInputDto input)
        {
            // Uses the same body and the same status mapping as the rules download, but asks for
            // the IP reputation categories file.
            var response = await _hostService.GetHostSuricataIPrepCategoriesFileAsync(input);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }


        [AllowAnonymous]
        [HttpPost("suricata/getIPrepIndicators/{score?}")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataIPrepIndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0)
        {
            // The unchecked cast keeps values up to long.MaxValue unchanged. Larger ones wrap to
            // negative: 18446744073709551615 becomes -1.
            var response = await _hostService.GetHostSuricataIPrepIndicatorsFileAsync(input, (long)score);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }


        [AllowAnonymous]
        [HttpPost("suricata/getIPrepRules")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataIPrepRulesFileAsync([FromBody] HostRulesInputDto input)
        {
            // Returns the IP reputation rules file; it takes no score, unlike the indicators
            // download.
            var response = await _hostService.GetHostSuricataIPrepRulesFileAsync(input);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }


        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsFQDNsIndicators/{score?}")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataDatasetsFQDNsIndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0)
        {
            // Shares one service method with the SHA256 action below; only the indicator type
            // passed here differs. The score goes through the same ulong-to-long cast as above.
            var response = await _hostService.GetHostSuricataDatasetsIndicatorsFileAsync(input, Models.IndicatorType.FQDN, (long)score);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }

        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsSHA256Indicators/{score?}")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataDatasetsSHA256IndicatorsFileAsync([FromBody] HostRulesInputDto input, ulong score = 0)
        {
            // Same service call as the FQDN action, with SHA256 selecting which indicators are
            // written into the dataset file.
            var response = await _hostService.GetHostSuricataDatasetsIndicatorsFileAsync(input, Models.IndicatorType.SHA256, (long)score);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }



        [AllowAnonymous]
        [HttpPost("suricata/getDatasetsRules")]
        [Produces("text/plain")]
        public async Task<ActionResult> GetHostSuricataDatasetsRulesFileAsync([FromBody] HostRulesInputDto input)
        {
            // Returns the dataset rules file and, like the other rule downloads, takes no score.
            var response = await _hostService.GetHostSuricataDatasetsRulesFileAsync(input);

            return response.StatusCode switch
            {
                ResponseStatus.BadRequest => StatusCode(StatusCodes.Status400BadRequest),
                ResponseStatus.NotFound => NotFound(""),
                ResponseStatus.BackendError => StatusCode(StatusCodes.Status500InternalServerError),
                _ => Ok(response.Data),
            };
        }
    }
}
