/*
 * What a feed helper extracted from downloaded feed files: the indicators it kept, each with its
 * attributes, and how many it skipped as unsupported or unknown. TotalIndicatorObjects counts all
 * three, so a page whose objects were all skipped still counts as a full page when paging.
 */
namespace BrameRix.Models.ThreatIntelFeeds;

public class FeedParsingResult
{
    public ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> Indicators { get; set; } = [];

    public int UnsupportedIndicatorsCount { get; set; }

    public int UnknownIndicatorsCount { get; set; }

    public int TotalIndicatorObjects => Indicators.Count + UnsupportedIndicatorsCount + UnknownIndicatorsCount;
}
