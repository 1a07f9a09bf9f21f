/*
 * Offers one read-only endpoint that returns a configuration set by id to signed-in callers
 * holding the Clusters.View policy.
 */
using BrameRix.Infrastructure.Extensions;
using BrameRix.Services.ConfSetService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace BrameRix.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ConfSetsController : ControllerBase
    {
        private readonly IConfSetService _confSetService;

        public ConfSetsController(IConfSetService confSetService)
        {
            _confSetService = confSetService;
        }

        [HttpGet("{id}")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetConfSetAsync(long id)
        {
            // The action adds no checks of its own. A non-numeric id fails route binding and,
            // under ApiController, is answered with 400 before this code runs.
            var result = await _confSetService.GetConfSetWithInheritedConfAttributesAsync(id);
            return result.ToApiResponseResult();
        }
    }
}
