/*
 * abuse.ch Feodo Tracker botnet C2 IP blocklist (ipblocklist.csv): a CSV with a header row
 * (first_seen_utc, dst_ip, dst_port, c2_status, last_online, malware) after '#' comment lines.
 * Each row gives one IP indicator with the port, C2 status, malware and dates as attributes.
 */
using System.Globalization;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds;

public class AbuseChFeodoTrackerFeed(IHttpClientFactory httpClientFactory, ILogger logger)
    : ThreatIntelligenceFeed(httpClientFactory, logger, false, false)
{
    public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        // Only the first downloaded stream is read, and First() throws on an empty collection. The
        // header row is declared so the base CSV reader matches columns by name instead of taking
        // the header as a data row.
        var result = await ParseFeedCSVFileAsync<AbuseChFeodoTrackerFeedOutputDto>(feedFiles.First(), formatSettings, hasHeader: true);
        if (!result.Success)
        {
            // On failure the reader's status code and error summary are passed on unchanged, with
            // no parsing result.
            return new ServiceResponse<FeedParsingResult>(false, result.StatusCode, result.ErrorSummary);
        }
        // Data is taken to be set whenever Success is true. The skipped-indicator counters stay at
        // zero here, so TotalIndicatorObjects equals the number of rows kept.
        return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, new FeedParsingResult { Indicators = result.Data!.ToList() });
    }

    public override async Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
    {
        var row = (AbuseChFeodoTrackerFeedOutputDto)indicatorRecrod;
        var value = (row.DestIP ?? "").Trim().ToLower();
        // UpdatedAt takes the last-online date first, then the first-seen time. When both are
        // empty it falls back to default(DateTime), which is 0001-01-01.
        return new Indicator
        {
            Value = value,
            Type = await Utils.GuessIndicatorTypeAsync(value),
            UpdatedAt = row.LastSeenOnline ?? row.FirstSeenUtc ?? default
        };
    }

    public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
    {
        var row = (AbuseChFeodoTrackerFeedOutputDto)indicatorRecrod;
        var attributes = new List<IndicatorAttribute>();
        // Blank, whitespace-only or null values add nothing, so a row with an empty malware column
        // gets no malware attribute.
        void Add(IndicatorAttributeType type, string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                attributes.Add(new IndicatorAttribute { Type = type, Name = name, Value = value });
            }
        }
        Add(IndicatorAttributeType.String, "Feodo Tracker: port", row.DestPort);
        Add(IndicatorAttributeType.String, "Feodo Tracker: C2 status", row.C2Status);
        Add(IndicatorAttributeType.String, "Feodo Tracker: malware", row.Malware);
        // First seen keeps its time of day, while last online is written as a date only, for
        // example "2024-01-02".
        Add(IndicatorAttributeType.Date, "Feodo Tracker: first seen", row.FirstSeenUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        Add(IndicatorAttributeType.Date, "Feodo Tracker: last online", row.LastSeenOnline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // No awaiting is needed, so the list is returned as an already completed task.
        return Task.FromResult<ICollection<IndicatorAttribute>>(attributes);
    }
}
