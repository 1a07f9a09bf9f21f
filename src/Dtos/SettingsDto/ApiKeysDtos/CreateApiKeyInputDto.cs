/*
 * Validates a request to create an API key. The name must be at least three characters long, the
 * value must be 12 to 256 characters of letters, digits, hyphen and underscore, and the enabled
 * flag must be given explicitly.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto.ApiKeysDtos;

public class CreateApiKeyInputDto
{
    [Required]
    [MinLength(3, ErrorMessage = "Name must be at least 3 characters long.")]
    public string Name { get; set; } = null!;

    [Required]
    [StringLength(256, MinimumLength = 12, ErrorMessage = "The API KEY must be at least 12 characters long.")]
    [RegularExpression(@"^[a-zA-Z0-9-_]+$", ErrorMessage = "The API KEY can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
    public string Value { get; set; } = null!;

    [Required]
    public bool? IsEnabled { get; set; }
}
