/*
 * Counts the indicators added, updated and skipped by one import.
 */
namespace BrameRix.Dtos.IndicatorsDtos;

public class CreateIndicatorsOutputDto
{
    public long AddedIndicators { get; set; }
    public long UpdatedIndicators { get; set; }
    public long SkippedIndicators { get; set; }
}
