/*
 * Describes one item of a bulk indicator update in the public v1 interface, exposed in the
 * generated API schema as BulkUpdateIndicatorInput. Unlike the plain indicator input, it must
 * carry an Id. Status, sources and expiry stay required, while Value has no Required attribute.
 */
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;
using System.Configuration;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("BulkUpdateIndicatorInput")]
public class PublicApiV1BulkUpdateIndicatorInputDto
{
    /// <summary>
    /// Nullable so that Required can reject a missing id; Range then rejects 0 and negative
    /// numbers, so 1 is the smallest accepted id.
    /// </summary>
    [Required]
    [Range(1, (double)long.MaxValue, ErrorMessage = "The id field must be a positive long value")]
    public long? Id { get; set; }

    /// <summary>
    /// There is no Required attribute, so only IsSupportedIndicatorValueType decides whether an
    /// absent value is accepted.
    /// </summary>
    [IsSupportedIndicatorValueType]
    public string? Value { get; set; }

    [Required]
    [Range(typeof(long), "1", "10")]
    public long? Score { get; set; }

    /// <summary>
    /// Supported values: enabled, disabled, expired, review, whitelisted (case sensitive).
    /// </summary>
    [Required]
    [AllowedValues("enabled", "disabled", "expired", "review", "whitelisted", ErrorMessage = "The status field value is invalid, allowed values are: enabled, disabled, expired, review & whitelisted")]
    public string Status { get; set; }

    /// <summary>
    /// Supported values: botvrij, spamhaus-drop, misp-{your-misp-feed-name},..., or any other source name (lowercased names).
    /// 
    /// BrameRix identifies the source of the indicator by relying on this field, so if you inject data from different sources using different API KEYs, you should ensure that the correct source names are correctly provided in this field.
    /// </summary>
    [Required]
    [MinLength(1, ErrorMessage = "At least one source must be provided.")]
    [HasNoNullValues(ErrorMessage = "The sources field must not contain null values")]
    public ICollection<string> Sources { get; set; }

    /// <summary>
    /// Example: "2025-09-01T22:00:33.000Z"
    /// </summary>
    [Required]
    [IsIso8601DateTime]
    public string ExpiresAt { get; set; }

    /// <summary>
    /// Carries no validation attributes, so a missing or empty attribute list is accepted at this
    /// level.
    /// </summary>
    public ICollection<PublicApiV1IndicatorAttributeInputDto>? Attributes { get; set; }
}
