/*
 * Public v1 view of an indicator attribute, with its type given as a string and not as an enum.
 */
using Helpers = BrameRix.Helpers;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("IndicatorAttributeData")]
// ReSharper disable once InconsistentNaming
public class PublicApiV1IndicatorAttributeOutputDto
{
    public long Id { get; set; }

    /// <summary>
    /// Filled by IndicatorAttribute.GetIndicatorAttributeTypeAsString in the indicator mapper.
    /// </summary>
    public string? Type { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Value { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
