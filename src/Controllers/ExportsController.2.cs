/*
 * Serves an export as plain text to callers who prove access with an authKey query value instead
 * of a login, since the action allows anonymous access. The service resolves the id and key to a
 * status plus a content-type and body pair. Each failure status becomes its HTTP code with the
 * service description prefixed by "# ".
 */
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("text/plain")]
    [Produces("text/plain")]
    public class ExportsController : ControllerBase
    {
        private readonly IExportsService _exportsService;
        public ExportsController(IExportsService exportsService)
        {
            _exportsService = exportsService;
        }

        [AllowAnonymous]
        [HttpGet("{id}")]
        public async Task<ActionResult> GetExportAsync(long id, string authKey, bool disableCache = false)
        {
            // A missing or blank key is rejected with 401 before the service is called.
            if (string.IsNullOrWhiteSpace(authKey))
            {
                return StatusCode(StatusCodes.Status401Unauthorized, "# authKey is missing.");
            }

            var result = await _exportsService.GetExportAsync(id, authKey, disableCache);

            if (result.StatusCode == ResponseStatus.BadRequest)
            {
                return StatusCode(StatusCodes.Status400BadRequest, $"# {result.Description}");
            }
            else if (result.StatusCode == ResponseStatus.NotFound)
            {
                return StatusCode(StatusCodes.Status404NotFound, $"# {result.Description}");
            }
            else if (result.StatusCode == ResponseStatus.Unauthorized)
            {
                return StatusCode(StatusCodes.Status401Unauthorized, $"# {result.Description}");
            }
            else if (result.StatusCode == ResponseStatus.BackendError || result.StatusCode != ResponseStatus.Ok)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, $"# {result.Description}");
            }
            // Item1 is passed as the content type and Item2 as the body text, so the service
            // decides the media type of each export.
            return Content(result.Data.Item2, result.Data.Item1);
        }
    }
}
