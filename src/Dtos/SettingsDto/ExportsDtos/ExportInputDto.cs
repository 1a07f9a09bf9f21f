/*
 * Describes an export as a client submits it: name, access key, kind, output format and settings.
 * Attributes on each property check it first, and Validate then checks the rules that depend on
 * more than one field. Validate ties the shape of Settings to Type: rule exports must set the
 * rules-transformation flag, and indicator exports must leave it unset.
 */
using System.Collections.Generic;
using BrameRix.Models;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto.ExportsDtos;

public class ExportInputDto : IValidatableObject
{
    [Required]
    [MinLength(3, ErrorMessage = "Name must be at least 3 characters long.")]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    [Required]
    public bool? IsEnabled { get; set; }

    /// <summary>
    /// The key must be 12 to 256 characters of letters, digits, hyphen and underscore. For example,
    /// "abc-123_XYZ9" (12 characters) passes, while a key containing a space or a dot fails the
    /// pattern.
    /// </summary>
    [Required]
    [StringLength(256, MinimumLength = 12, ErrorMessage = "The AuthKey must be at least 12 characters long.")]
    [RegularExpression(@"^[a-zA-Z0-9-_]+$", ErrorMessage = "The AuthKey can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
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
    /// Yields at most one error per call, chosen by Type. Any value other than IdsRules or IOCs is
    /// reported against Type itself rather than against Settings.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (Type == ExportType.IdsRules)
        {
            // Just to require the field with the correct error message
            if (Settings.UseCustomIdsRulesTransformationSettings == null)
            {
                yield return new(
                    errorMessage: "UseCustomIdsRulesTransformationSettings Field is required.",
                    memberNames: ["Settings.UseCustomIdsRulesTransformationSettings"]
                );
            }
        }
        else if (Type == ExportType.IOCs)
        {
            if (Settings.UseCustomIdsRulesTransformationSettings != null)
            {
                yield return new(
                    errorMessage: "UseCustomIdsRulesTransformationSettings Field is not allowed.",
                    memberNames: ["Settings.UseCustomIdsRulesTransformationSettings"]
                );
            }
        }
        else
        {
            yield return new(
                errorMessage: "Invalid Export Type.",
                memberNames: [nameof(Type)]
            );
        }
    }
}
