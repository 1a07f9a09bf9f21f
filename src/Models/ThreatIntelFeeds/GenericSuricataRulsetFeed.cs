namespace BrameRix.Models.ThreatIntelFeeds;

using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

/// <summary>
/// Generic Feed object providing an Abstract representation of a threat intelligence feed.
/// </summary>
public class GenericSuricataRulsetFeed : ThreatIntelligenceFeed
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GenericSuricataRulsetFeed" /> class.
    /// </summary>
    /// <param name="httpClientFactory">HTTP client factory.</param>
    /// <param name="logger">application logger.</param>
    public GenericSuricataRulsetFeed(
        IHttpClientFactory httpClientFactory,
        ILogger logger)
    : base(httpClientFactory, logger, false, false)
    {
    }

    // A ruleset feed holds IDS rules, which are imported as files through the IDS rule service;
    // it has no indicators to extract.
    public override Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        throw new NotSupportedException();
    }

    public override Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
    {
        throw new NotSupportedException();
    }

    public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
    {
        throw new NotSupportedException();
    }
}
