/*
 * A new licence key, with an optional choice on sharing usage statistics. A null
 * ShareUsageStatistics leaves the telemetry setting as it is.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto;

public class UpdateLicenseKeyInputDto
{
    [Required]
    public string LicenseKey { get; set; } = null!;

    public bool? ShareUsageStatistics { get; set; }
}
