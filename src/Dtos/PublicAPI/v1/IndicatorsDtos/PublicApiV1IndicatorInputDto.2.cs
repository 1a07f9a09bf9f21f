/*
 * Public v1 input for creating one indicator. It has the same fields and checks as the bulk update
 * item, except that it has no id.
 */
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using BrameRix.Security.Validation;
using Helpers = BrameRix.Helpers;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("IndicatorInput")]
// ReSharper disable once InconsistentNaming
public class PublicApiV1IndicatorInputDto
{
    /// <summary>
    /// No Required attribute, so only IsSupportedIndicatorValueType decides what a missing value
    /// means.
    /// </summary>
    [IsSupportedIndicatorValueType] public string? Value { get; set; }

    [Required]
    [Range(typeof(long), "1", "10")]
    public long? Score { get; set; }

    [Required]
    [AllowedValues("enabled", "disabled", "expired", "review", "whitelisted",
        ErrorMessage =
            "The status field value is invalid, allowed values are: enabled, disabled, expired, review & whitelisted")]
    public string Status { get; set; } = null!;

    [Required]
    [MinLength(1)]
    [HasNoNullValues(ErrorMessage = "The sources field must not contain null values")]
    public ICollection<string> Sources { get; set; } = null!;

    /// <summary>
    /// Kept as a string so that IsIso8601DateTime can reject a malformed timestamp with its own
    /// message before any parsing happens.
    /// </summary>
    [Required]
    [IsIso8601DateTime]
    public string ExpiresAt { get; set; } = null!;

    /// <summary>
    /// Optional; a null list means no attributes were sent.
    /// </summary>
    public ICollection<PublicApiV1IndicatorAttributeInputDto>? Attributes { get; set; }
}
