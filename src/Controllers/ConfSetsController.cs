/*
 * Serves one read-only endpoint for callers with the Clusters.View policy. It returns a
 * configuration set by id as built by GetConfSetWithInheritedConfAttributesAsync, and
 * ToApiResponseResult shapes the service response into the HTTP reply.
 */
using BrameRix.Infrastructure.Extensions;
using BrameRix.Services.ConfSetService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers {

    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ConfSetsController : ControllerBase {

        private readonly IConfSetService _confSetService;
        public ConfSetsController(IConfSetService confSetService) {
            _confSetService = confSetService;
        }

        [HttpGet("{id}")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetConfSetAsync(long id) {
            var getConfSetResponse = await _confSetService.GetConfSetWithInheritedConfAttributesAsync(id);
            return getConfSetResponse.ToApiResponseResult();
        }
    }
}
