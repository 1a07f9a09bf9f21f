namespace BrameRix.Models.ThreatIntelFeeds;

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
}
