/*
 * Describes one indicator submitted through the public v1 interface, checked by data annotations.
 * No type is sent: Value must pass IsSupportedIndicatorValueType, and score and status are
 * required. Sources must be a non-empty list with no null entries, and ExpiresAt must be an ISO
 * 8601 string such as the one in its summary.
 */
using BrameRix.Models;
using BrameRix.Security.Validation;
using BrameRix.Services;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

/// <summary>
/// Published in the API schema as IndicatorInput; it matches PublicApiV1BulkUpdateIndicatorInputDto
/// field for field, except that the bulk type adds a required Id.
/// </summary>
[global::BrameRix.Helpers.CustomSwaggerSchemaId("IndicatorInput")]
public class PublicApiV1IndicatorInputDto
{
    /// <summary>
    /// type field will be determined automatically (by BrameRix) based on the value.
    /// 
    /// Supported indicator types are ipv4, ipv6, md5, sha1, sha256, sha512, domain, url, email (Lowercased).
    /// </summary>
    [IsSupportedIndicatorValueType]
    public string? Value { get; set; }

    /// <summary>
    /// should be a positive integer between 1 and 10
    /// </summary>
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
    /// Has no validation attributes, so an omitted or empty attribute list passes; each attribute's
    /// own rules sit on PublicApiV1IndicatorAttributeInputDto.
    /// </summary>
    public ICollection<PublicApiV1IndicatorAttributeInputDto>? Attributes { get; set; }
}
