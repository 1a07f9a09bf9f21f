/*
 * abuse.ch SSLBL botnet C2 IP blacklist (sslipblacklist.csv): '#' comment lines, then rows of
 * first-seen time, IP and port without a header. Each row gives one IP indicator with the port
 * and first-seen time as attributes.
 */
using System.Globalization;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds;

public class AbuseChSSLBLBotnetC2IPBlacklistFeed(IHttpClientFactory httpClientFactory, ILogger logger)
    : ThreatIntelligenceFeed(httpClientFactory, logger, false, false)
{
    public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        // The file has no header, so hasHeader is false and the reader does not skip the first
        // data row.
        var result = await ParseFeedCSVFileAsync<AbuseChSSLBLBotnetC2IPBlacklistFeedInputDto>(feedFiles.First(), formatSettings, hasHeader: false);
        if (!result.Success)
        {
            return new ServiceResponse<FeedParsingResult>(false, result.StatusCode, result.ErrorSummary);
        }
        // The skip counters stay zero, so every parsed row counts toward TotalIndicatorObjects.
        return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, new FeedParsingResult { Indicators = result.Data!.ToList() });
    }

    public override async Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
    {
        var row = (AbuseChSSLBLBotnetC2IPBlacklistFeedInputDto)indicatorRecrod;
        // A null IP becomes an empty string. The value is trimmed and lower-cased before its type
        // is guessed.
        var value = (row.DestIP ?? "").Trim().ToLower();
        return new Indicator
        {
            Value = value,
            Type = await Utils.GuessIndicatorTypeAsync(value),
            UpdatedAt = row.FirstSeenUtc
        };
    }

    public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
    {
        var row = (AbuseChSSLBLBotnetC2IPBlacklistFeedInputDto)indicatorRecrod;
        // First seen is always added, even when the row holds default(DateTime), which formats as
        // "0001-01-01 00:00:00".
        var attributes = new List<IndicatorAttribute>
        {
            new() { Type = IndicatorAttributeType.Date, Name = "SSLBL: first seen", Value = row.FirstSeenUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }
        };
        // The port is added only when it has non-blank text.
        if (!string.IsNullOrWhiteSpace(row.DestPort))
        {
            attributes.Add(new IndicatorAttribute { Type = IndicatorAttributeType.String, Name = "SSLBL: port", Value = row.DestPort });
        }
        return Task.FromResult<ICollection<IndicatorAttribute>>(attributes);
    }
}
