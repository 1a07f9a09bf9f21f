/*
 * The telemetry switches and instance identity read from the Telemetry settings group, after the
 * environment overrides are applied. InstanceCreatedAt is the InstanceId row's UpdatedAt.
 */
namespace BrameRix.Services.TelemetryService;

public sealed class TelemetryState
{
    public required string InstanceId { get; init; }
    public required DateTime InstanceCreatedAt { get; init; }
    public required bool UpdateCheckEnabled { get; init; }
    public required bool TelemetryEnabled { get; init; }
}
