/*
 * Converts an internal indicator into the public v1 shape. Its type and status become strings, and
 * its attributes are copied into public attribute objects. MapType returns null for null input.
 */
using BrameRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("IndicatorData")]
public class PublicApiV1IndicatorOutputDto
{
    public long Id { get; set; }
    public required string Value { get; set; }
    public long Score { get; set; }
    public string Type { get; set; }
    public string Status { get; set; }
    public required ICollection<IndicatorSource> Sources { get; set; }
    public required ICollection<PublicApiV1IndicatorAttributeOutputDto> Attributes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime LastIngestedAt { get; set; }
    public DateTime ExpiresAt { get; set; }

    public static PublicApiV1IndicatorOutputDto? MapType(global::BrameRix.Dtos.IndicatorsDtos.IndicatorOutputDto? indicator)
    {
        if (indicator == null)
        {
            return null;
        }

        // Helpers on Indicator turn Type and Status into strings, and a helper on
        // IndicatorAttribute does the same for attribute types. Sources keeps the same collection
        // reference, while Attributes is a new list built with ToList.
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
            ExpiresAt = indicator.ExpiresAt,
        };
    }
}
