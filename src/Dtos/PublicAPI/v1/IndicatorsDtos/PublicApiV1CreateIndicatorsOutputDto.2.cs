/*
 * Public v1 response for indicator creation, copied from the internal counters.
 */
using BrameRix.Dtos.IndicatorsDtos;
using Helpers = BrameRix.Helpers;

// ReSharper disable once CheckNamespace
namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("CreateIndicatorsData")]
public class PublicApiV1CreateIndicatorsOutputDto
{
    public long AddedIndicators { get; set; }
    public long UpdatedIndicators { get; set; }
    public long SkippedIndicators { get; set; }

    /// <summary>
    /// Copies the three counters one to one; a null input returns null despite the non-nullable
    /// return type.
    /// </summary>
    public static PublicApiV1CreateIndicatorsOutputDto MapType(CreateIndicatorsOutputDto? input)
    {
        if (input == null) return null!;

        return new PublicApiV1CreateIndicatorsOutputDto
        {
            AddedIndicators = input.AddedIndicators, UpdatedIndicators = input.UpdatedIndicators,
            SkippedIndicators = input.SkippedIndicators
        };
    }
}
