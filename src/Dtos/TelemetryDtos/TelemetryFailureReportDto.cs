/*
 * A failure report posted upstream. Channel names where the failure came from; Fingerprint
 * identifies the failure.
 */
namespace BrameRix.Dtos.TelemetryDtos;

public class TelemetryFailureReportDto
{
    public string Channel { get; set; } = null!;

    public string Fingerprint { get; set; } = null!;
}
