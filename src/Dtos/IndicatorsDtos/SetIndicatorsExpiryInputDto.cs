/*
 * Sets one expiry on the selected indicators, or on all search results. SetDays is a number of
 * days from now, or -1 for never; the service rejects a missing value, 0 and other negatives.
 */
namespace BrameRix.Dtos.IndicatorsDtos;

public class SetIndicatorsExpiryInputDto
{
    public long? SetDays { get; set; }

    public ICollection<IndicatorInputDto> Indicators { get; set; } = null!;

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIndicatorsInputDto? SearchParameters { get; set; }
}
