/*
 * Validates an update-check payload. The version must be three dot-separated digit groups such as
 * 1.2.3, and a release date is required.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.SettingsDto;

public class CheckForAppUpdatesDto : Validatable
{
    [Required]
    [RegularExpression(@"^(\d+\.\d+\.\d+)$", ErrorMessage = "Invalid App Version Number")]
    public string LatestAppVersion { get; set; } = null!;

    [Required]
    public DateTime ReleaseDate { get; set; }
}
