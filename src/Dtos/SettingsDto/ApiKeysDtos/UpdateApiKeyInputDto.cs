/*
 * Describes a partial change to an API key, so every field is optional. The length and pattern
 * checks apply only when a field is supplied, because these attributes accept null values.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto.ApiKeysDtos;

public class UpdateApiKeyInputDto
{
    [MinLength(3, ErrorMessage = "Name must be at least 3 characters long.")]
    public string? Name { get; set; }

    [StringLength(256, MinimumLength = 12, ErrorMessage = "The API KEY must be at least 12 characters long.")]
    [RegularExpression(@"^[a-zA-Z0-9-_]+$", ErrorMessage = "The API KEY can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
    public string? Value { get; set; }

    public bool? IsEnabled { get; set; }
}
