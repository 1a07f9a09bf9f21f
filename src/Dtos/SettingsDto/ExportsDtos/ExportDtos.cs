/*
 * Shapes for configuring exports, plus a cache entry that holds a finished export string with its
 * creation time. ExportInputDto adds a cross-field rule through IValidatableObject, which ties the
 * Settings content to the chosen Type.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.SettingsDto.ExportsDtos;

public class CachedExportEntryDto
{
    [Required]
    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [Required]
    public string FinalExportString { get; set; } = null!;
}

public class ExportInputDto : IValidatableObject
{
    [Required]
    [MinLength(3, ErrorMessage = "Name must be at least 3 characters long.")]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    [Required]
    public bool? IsEnabled { get; set; }

    /// <summary>
    /// The same length and character rules as API key values: 12 to 256 characters drawn from
    /// letters, digits, hyphen and underscore.
    /// </summary>
    [Required]
    [StringLength(256, MinimumLength = 12,
        ErrorMessage = "The AuthKey must be at least 12 characters long.")]
    [RegularExpression("^[a-zA-Z0-9-_]+$",
        ErrorMessage =
            "The AuthKey can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
    public string AuthKey { get; set; } = null!;

    [Required]
    [RequiredEnumField(ErrorMessage = "Type field value is invalid.")]
    public ExportType Type { get; set; }

    [Required]
    [RequiredEnumField(ErrorMessage = "OutputFormat field value is invalid.")]
    public ExportOutputFormat OutputFormat { get; set; }

    [Required]
    public ExportSettings Settings { get; set; } = null!;

    /// <summary>
    /// Yields at most one error per call. For IdsRules, UseCustomIdsRulesTransformationSettings
    /// must be set; for IOCs it must be absent; any other Type value is rejected outright. For
    /// example, an IOCs export with that flag set to false still fails, because HasValue is true.
    /// The method reads Settings directly, so it depends on Settings being non-null.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        switch (Type)
        {
            case ExportType.IdsRules:
                if (Settings.UseCustomIdsRulesTransformationSettings.HasValue == false)
                    yield return new ValidationResult("UseCustomIdsRulesTransformationSettings Field is required.",
                        ["Settings.UseCustomIdsRulesTransformationSettings"]);
                break;
            case ExportType.IOCs:
                if (Settings.UseCustomIdsRulesTransformationSettings.HasValue)
                    yield return new ValidationResult("UseCustomIdsRulesTransformationSettings Field is not allowed.",
                        ["Settings.UseCustomIdsRulesTransformationSettings"]);
                break;
            default:
                yield return new ValidationResult("Invalid Export Type.", [nameof(Type)]);
                break;
        }
    }
}

/// <summary>
/// Returned view of a stored export, including its AuthKey and timestamps.
/// </summary>
public class ExportOutputDto
{
    public long Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    public string AuthKey { get; set; } = null!;

    public ExportType Type { get; set; }

    public ExportOutputFormat OutputFormat { get; set; }

    public ExportSettings Settings { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
