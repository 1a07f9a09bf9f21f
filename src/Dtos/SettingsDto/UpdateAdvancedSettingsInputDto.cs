/*
 * Partial update of the cluster operation timeouts, in seconds. A null value keeps the stored one.
 */
namespace BrameRix.Dtos.SettingsDto;

public class UpdateAdvancedSettingsInputDto
{
    public int? PackageManagerTaskTimeoutSeconds { get; set; }

    public int? QuickOperationTimeoutSeconds { get; set; }

    public int? LongOperationTimeoutSeconds { get; set; }
}
