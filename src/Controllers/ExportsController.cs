/*
 * Serves export content as plain text to clients that present an access key instead of a signed-in
 * identity. The action checks that the key is present and asks the export service for the content.
 * It then maps the service status to an HTTP code, with the error text prefixed by "# ". On
 * success it returns either an in-memory string or a stream, using the content type the service
 * supplies.
 */
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers {

    [Route("[controller]")]
    [ApiController]
    [Authorize]
    [Produces("text/plain")]
    public class ExportsController : ControllerBase {

        private readonly IExportsService _exportsService;

        public ExportsController(IExportsService exportsService) {
            _exportsService = exportsService;
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so the authKey query value is what
        /// this action checks before the service is called.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("{id}")]
        [PlainTextResponse(ErrorPrefix = "# ")]
        public async Task<ActionResult> GetExportAsync(long id, string authKey, bool disableCache = false) {

            if (string.IsNullOrWhiteSpace(authKey)) {
                return StatusCode(401, "# authKey is missing.");
            }

            // On success Data is a pair: Item1 is the content type and Item2 holds either
            // InlineBody or ContentStream.
            var exportResponse = await _exportsService.GetExportAsync(id, authKey, disableCache);

            if (exportResponse.StatusCode == ResponseStatus.BadRequest) {
                return StatusCode(400, "# " + exportResponse.ErrorSummary);
            }

            if (exportResponse.StatusCode == ResponseStatus.NotFound) {
                return StatusCode(404, "# " + exportResponse.ErrorSummary);
            }

            if (exportResponse.StatusCode == ResponseStatus.Unauthorized) {
                return StatusCode(401, "# " + exportResponse.ErrorSummary);
            }

            // Every status not matched above ends as 500, so only Ok reaches the content branches.
            if (exportResponse.StatusCode == ResponseStatus.BackendError || exportResponse.StatusCode != ResponseStatus.Ok) {
                return StatusCode(500, "# " + exportResponse.ErrorSummary);
            }

            // A non-null InlineBody is sent as text; otherwise ContentStream is handed to File
            // without a null check.
            if (exportResponse.Data.Item2.InlineBody != null) {
                return Content(
                    exportResponse.Data.Item2.InlineBody,
                    exportResponse.Data.Item1
                );
            }

            return File(
                exportResponse.Data.Item2.ContentStream!,
                exportResponse.Data.Item1
            );
        }
    }
}
