/*
 * Public v1 view of an indicator, built from the internal IndicatorOutputDto by MapType. Enum
 * fields become strings, and attributes become their own public type.
 */
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Models;
using Helpers = BrameRix.Helpers;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("IndicatorData")]
// ReSharper disable once InconsistentNaming
public class PublicApiV1IndicatorOutputDto
{
    public long Id { get; set; }

    public required string Value { get; set; } = null!;

    public long Score { get; set; }

    public string? Type { get; set; } = null!;

    public string? Status { get; set; } = null!;

    public required ICollection<IndicatorSource> Sources { get; set; } = null!;

    public required ICollection<PublicApiV1IndicatorAttributeOutputDto> Attributes { get; set; } =
        null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime LastIngestedAt { get; set; }

    public DateTime ExpiresAt { get; set; }


    /// <summary>
    /// A null input returns null. Otherwise scalar fields and dates are copied, and Type and Status
    /// become strings through the Indicator helpers. Sources is assigned as the same collection
    /// reference. Each attribute is projected into a new PublicApiV1IndicatorAttributeOutputDto and
    /// gathered with ToList, so the result does not depend on lazy enumeration. IndicatorAttributes
    /// must be non-null, because Select on null throws.
    /// </summary>
    public static PublicApiV1IndicatorOutputDto MapType(IndicatorOutputDto? indicator)
    {
        if (indicator == null) return null!;

        return new PublicApiV1IndicatorOutputDto
        {
            Id = indicator.Id,
            Value = indicator.Value,
            Score = indicator.Score,
            Type = Indicator.GetIndicatorTypeAsString(indicator.Type),
            Status = Indicator.GetIndicatorStatusAsString(indicator.Status),
            Sources = indicator.Sources,
            Attributes = indicator.IndicatorAttributes.Select(ia => new PublicApiV1IndicatorAttributeOutputDto
            {
                Id = ia.Id,
                Type = IndicatorAttribute.GetIndicatorAttributeTypeAsString(ia.Type),
                Name = ia.Name,
                Value = ia.Value,
                CreatedAt = ia.CreatedAt,
                UpdatedAt = ia.UpdatedAt
            }).ToList(),
            CreatedAt = indicator.CreatedAt,
            UpdatedAt = indicator.UpdatedAt,
            LastIngestedAt = indicator.LastIngestedAt,
            ExpiresAt = indicator.ExpiresAt
        };
    }
}
