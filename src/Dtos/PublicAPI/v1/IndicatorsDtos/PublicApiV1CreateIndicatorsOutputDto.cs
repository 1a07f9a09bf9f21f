/*
 * Presents the added, updated and skipped counts of an indicator import to public v1 callers by
 * copying them from the internal result type of the same name.
 */
namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("CreateIndicatorsData")]
public class PublicApiV1CreateIndicatorsOutputDto
{
    public long AddedIndicators { get; set; }
    public long UpdatedIndicators { get; set; }
    public long SkippedIndicators { get; set; }

    public static PublicApiV1CreateIndicatorsOutputDto? MapType(global::BrameRix.Dtos.IndicatorsDtos.CreateIndicatorsOutputDto? input)
    {
        // A null internal result maps to null instead of a result with zeroed counts.
        if (input == null)
        {
            return null;
        }

        return new PublicApiV1CreateIndicatorsOutputDto
        {
            AddedIndicators = input.AddedIndicators,
            UpdatedIndicators = input.UpdatedIndicators,
            SkippedIndicators = input.SkippedIndicators,
        };
    }
}
