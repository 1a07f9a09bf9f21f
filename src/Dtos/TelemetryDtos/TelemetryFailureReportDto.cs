/*
 * A failure report posted upstream. Channel names where the failure came from; Fingerprint
 * identifies the failure. The texts are already sanitized when the reporter builds the report; the
 * instance fields are those of the snapshot, so both kinds of payload can be told apart by Type.
 */
namespace BrameRix.Dtos.TelemetryDtos;

public class TelemetryFailureReportDto
{
    public string Type { get; set; } = null!;

    public int SchemaVersion { get; set; }

    public string Channel { get; set; } = null!;

    public string Fingerprint { get; set; } = null!;

    public string? InstanceId { get; set; }

    public string? AppVersion { get; set; }

    public string? Os { get; set; }

    public bool Container { get; set; }

    public DateTime OccurredAt { get; set; }

    public string FailureType { get; set; } = null!;

    public string Message { get; set; } = null!;

    public string? StackFrames { get; set; }

    public string? UserComment { get; set; }
}
