/*
 * A failure reported by the browser client. Every field is optional; the controller clamps each
 * text to its own length cap rather than rejecting it.
 */
namespace BrameRix.Dtos.TelemetryDtos;

public class ReportFrontendFailureInputDto
{
    public string? ErrorType { get; set; }

    public string? Message { get; set; }

    public string? StackFrames { get; set; }

    public string? Route { get; set; }

    public string? Browser { get; set; }

    public string? Comment { get; set; }

    public bool? IsUserInitiated { get; set; }
}
