/*
 * abuse.ch ThreatFox, read through its API: POST {"query": "get_iocs", "days": 1} to the feed URL
 * with the API key in the Auth-Key header. The answer is {"query_status": ..., "data": [IOC, ...]};
 * "no_result" means no IOCs in that window. Each IOC (IP:port, domain, URL or hash) becomes one
 * indicator with its threat, malware, confidence, dates, reference and tags as attributes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameRix.Constants;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds;

public class AbuseChThreatFoxFeed(IHttpClientFactory httpClientFactory, ILogger logger)
    : ThreatIntelligenceFeed(httpClientFactory, logger, false, false)
{
    public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedContentAsync(Feed feed,
        bool get100Rows = false, long? downloadFromTimestamp = null, int? pageNumber = null, int? limit = null, string collectionPath = null)
    {
        try
        {
            // The client is disposed when the method returns, on both the success path and the
            // error paths.
            using var client = CreateHttpClient(feed);
            // The body serialises as {"query":"get_iocs","days":1}, so each download asks only for
            // the last day of IOCs.
            using var request = new HttpRequestMessage(HttpMethod.Post, feed.Source)
            {
                Content = JsonContent.Create(new { query = "get_iocs", days = 1 })
            };
            // Without an API key the request is still sent, just without the Auth-Key header.
            if (!string.IsNullOrEmpty(feed.AuthData?.ApiKey))
            {
                request.Headers.Add("Auth-Key", feed.AuthData.ApiKey);
            }
            var response = await client.SendAsync(request);
            // Only 200 counts as success, so any other answer, even another 2xx such as 204, fails
            // the download.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                    string.Format("Invalid status code returned by remote source, received status code {0}, expected 200 (OK)", response.StatusCode));
            }
            var memStream = new MemoryStream();
            // After the copy the stream's position is at its end, which is why GetIndicatorsAsync
            // sets Position back to 0 before parsing.
            await (await response.Content.ReadAsStreamAsync()).CopyToAsync(memStream);
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok,
                new List<KeyValuePair<string, MemoryStream>> { new("threatfox_iocs.json", memStream) });
        }
        catch (HttpRequestException ex)
        {
            // Network failures are returned without logging. All other exceptions are logged first
            // in the catch below.
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AbuseChThreatFoxFeed->DownloadFeedContentAsync: {Msg}", ex.Message);
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        List<AbuseChThreatFoxFeedIOC> iocs;
        try
        {
            // Only the first stream is read, matching the single file the download returns.
            var file = feedFiles.First();
            file.Position = 0;
            using var document = await JsonDocument.ParseAsync(file);
            var status = document.RootElement.TryGetProperty("query_status", out var queryStatus) ? queryStatus.GetString() : null;
            // "no_result" is a successful answer with no IOCs, so it yields an empty result
            // instead of an error.
            if (status == "no_result")
            {
                iocs = [];
            }
            else if (status == "ok" && document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                iocs = data.Deserialize<List<AbuseChThreatFoxFeedIOC>>() ?? [];
            }
            else
            {
                // Any other status, or a missing one shown as "(none)", is reported as BadRequest
                // quoting the status text.
                return new ServiceResponse<FeedParsingResult>(false, ResponseStatus.BadRequest,
                    $"ThreatFox API answered with query status: {status ?? "(none)"}.");
            }
        }
        catch (JsonException ex)
        {
            // Only the first line of the parser's message is kept in the error.
            return new ServiceResponse<FeedParsingResult>(false, ResponseStatus.BadRequest,
                "Failed to parse the ThreatFox API answer, error: " + await Utils.GetFirstLineAsync(ex.Message));
        }

        var result = new FeedParsingResult();
        // This loop does the filtering and counting itself. For example, with three IOCs of which
        // one is NotSupported, two are kept and TotalIndicatorObjects is 3.
        foreach (var ioc in iocs)
        {
            var indicator = await GetIndicatorAsync(ioc);
            if (indicator.Type == IndicatorType.NotSupported)
            {
                result.UnsupportedIndicatorsCount++;
            }
            else if (indicator.Type == IndicatorType.Unknown)
            {
                result.UnknownIndicatorsCount++;
            }
            else
            {
                result.Indicators.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicator, await GetIndicatorAttributesAsync(ioc)));
            }
        }
        return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, result);
    }

    public override async Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
    {
        var ioc = (AbuseChThreatFoxFeedIOC)indicatorRecrod;
        // A null IOC becomes an empty string. The whole trimmed, lower-cased text is what gets
        // typed, so an IP:port value is passed as it stands.
        var value = (ioc.IOC ?? "").Trim().ToLower();
        return new Indicator
        {
            Value = value,
            Type = await Utils.GuessIndicatorTypeAsync(value),
            UpdatedAt = ioc.LastSeen > ioc.FirstSeen ? ioc.LastSeen : ioc.FirstSeen
        };
    }

    public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
    {
        var ioc = (AbuseChThreatFoxFeedIOC)indicatorRecrod;
        var attributes = new List<IndicatorAttribute>();
        void Add(IndicatorAttributeType type, string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                attributes.Add(new IndicatorAttribute { Type = type, Name = name, Value = value });
            }
        }
        // DateTime.MinValue marks a missing date; mapping it to null makes Add drop that
        // attribute.
        string? Date(DateTime date) => date == DateTime.MinValue ? null : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The readable description is preferred, and the raw threat type is used only when the
        // description is null.
        Add(IndicatorAttributeType.String, "ThreatFox: threat type", ioc.ThreatTypeDescription ?? ioc.ThreatType);
        Add(IndicatorAttributeType.String, "ThreatFox: malware", ioc.MalwarePrintable ?? ioc.Malware);
        // The confidence is a number, so its text is never blank and this attribute is always
        // added.
        Add(IndicatorAttributeType.String, "ThreatFox: confidence level", ioc.ConfidenceLevel.ToString(CultureInfo.InvariantCulture));
        Add(IndicatorAttributeType.Date, "ThreatFox: first seen", Date(ioc.FirstSeen));
        Add(IndicatorAttributeType.Date, "ThreatFox: last seen", Date(ioc.LastSeen));
        Add(IndicatorAttributeType.URL, "ThreatFox: reference", ioc.Reference);
        if (ioc.Tags != null && ioc.Tags.Count > 0)
        {
            // Tags are joined with bare commas, so ["botnet","c2"] becomes "botnet,c2".
            Add(IndicatorAttributeType.String, "ThreatFox: tags", string.Join(",", ioc.Tags));
        }
        return Task.FromResult<ICollection<IndicatorAttribute>>(attributes);
    }
}
