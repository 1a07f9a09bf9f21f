/*
 * Partial update of the two telemetry switches. A null value keeps the stored one.
 */
namespace BrameRix.Dtos.SettingsDto;

public class UpdateTelemetrySettingsInputDto
{
    public bool? CheckForUpdatesEnabled { get; set; }

    public bool? TelemetryEnabled { get; set; }
}
