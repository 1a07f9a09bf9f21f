/*
 * Create, update and output shapes for API keys. Creation needs all fields. Update leaves every
 * field optional but applies the same checks to any value that is sent.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto.ApiKeysDtos;

public class ApiKeyOutputDto
{
    public long Id { get; set; }

    public string Name { get; set; } = null!;

    public string Value { get; set; } = null!;

    public bool? IsEnabled { get; set; }

    public string CreatedBy { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? LastUsedAt { get; set; }
}

public class CreateApiKeyInputDto
{
    [Required]
    [MinLength(3)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// Between 12 and 256 characters, and only letters, digits, hyphen and underscore; the whole
    /// value must match, so a key with a space fails.
    /// </summary>
    [Required]
    [StringLength(256, MinimumLength = 12,
        ErrorMessage = "The API KEY must be at least 12 characters long.")]
    [RegularExpression("^[a-zA-Z0-9-_]+$",
        ErrorMessage =
            "The API KEY can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
    public string Value { get; set; } = null!;

    /// <summary>
    /// Nullable so that Required can tell a missing flag apart from false.
    /// </summary>
    [Required]
    public bool? IsEnabled { get; set; }
}

public class UpdateApiKeyInputDto
{
    /// <summary>
    /// A null field passes every check here, since these attributes skip null; only supplied values
    /// must meet the create rules.
    /// </summary>
    [MinLength(3)]
    public string? Name { get; set; }

    [StringLength(256, MinimumLength = 12,
        ErrorMessage = "The API KEY must be at least 12 characters long.")]
    [RegularExpression("^[a-zA-Z0-9-_]+$",
        ErrorMessage =
            "The API KEY can only contain uppercase and lowercase letters, digits, hyphen, and underscore.")]
    public string? Value { get; set; }

    public bool? IsEnabled { get; set; }
}
