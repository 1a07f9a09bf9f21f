/*
 * Accepts failure reports from the browser client and forwards them to an injected failure
 * reporter. Each text field is first clamped to its own length cap. Route, browser and message are
 * then folded into a single detail string. The reporter is called synchronously, so once it
 * returns the action answers with a completed task that wraps a success response.
 */
using BrameRix.Dtos.TelemetryDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace BrameRix.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class TelemetryController : ControllerBase
    {
        private readonly ITelemetryFailureReporter _telemetryFailureReporter;

        public TelemetryController(
            ITelemetryFailureReporter telemetryFailureReporter)
        {
            _telemetryFailureReporter = telemetryFailureReporter;
        }

        /// <summary>
        /// Receives a failure reported by the frontend and hands it to the telemetry failure reporter.
        /// Requires the TelemetrySettings.View permission.
        /// </summary>
        [HttpPost("reportFrontendFailure")]
        [Authorize(Policy = "TelemetrySettings.View")]
        public Task<ActionResult> ReportFrontendFailureAsync(
            ReportFrontendFailureInputDto input)
        {
            // A null IsUserInitiated counts as false, so the feature label falls back to
            // "frontend".
            string resolved_feature = input.IsUserInitiated.GetValueOrDefault()
                ? "user-reported" : "frontend";
            string resolved_route = Truncate(input.Route, 300);
            string resolved_browser = Truncate(input.Browser, 120);
            string resolved_message = Truncate(input.Message, 4000);
            // A null, empty or whitespace route drops the route and browser prefix and keeps only
            // the message, with a null message becoming an empty string. For example, route
            // "/alerts", browser "Firefox" and message "boom" give "route=/alerts;
            // browser=Firefox; boom". Each part is truncated separately, so the combined detail
            // can run past 4000 characters.
            string composed_detail = string.IsNullOrWhiteSpace(resolved_route)
                ? (resolved_message ?? string.Empty)
                : $"route={resolved_route}; browser={resolved_browser}; {resolved_message}";

            _telemetryFailureReporter.Report(
                resolved_feature,
                Truncate(input.ErrorType, 200),
                composed_detail,
                Truncate(input.StackFrames, 4000),
                Truncate(input.Comment, 2000),
                null);

            return Task.FromResult<ActionResult>(
                ServiceResponse<bool>.Succeed(true).ToApiResponseResult());
        }

        /// <summary>
        /// Null or empty text and text within the limit are returned unchanged. Longer text keeps
        /// only its first maximumLength characters, so a 350-character route becomes 300.
        /// </summary>
        private static string Truncate(string text, int maximumLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maximumLength)
                return text;
            return text.Substring(0, maximumLength);
        }
    }
}
