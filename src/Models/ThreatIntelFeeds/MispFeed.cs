/*
 * A MISP feed: a web folder with manifest.json, which lists the events by uuid, and one
 * {uuid}.json file per event. The download fetches the manifest and then each event file (at most
 * 100 when get100Rows is set), and returns the event files sorted by name so the content hash is
 * stable. Parsing reads every attribute of every event, loose or inside objects, in parallel under
 * the resource manager's CPU semaphore, and keeps those of a network or file-hash type.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using BrameRix.Constants;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds;

public class MispFeed : ThreatIntelligenceFeed
{
    // MISP attribute types that carry an indicator this product imports.
    private static readonly HashSet<string> SupportedMispTypes =
    [
        "ip-src", "ip-dst", "ip-src|port", "ip-dst|port", "domain", "hostname", "url",
        "md5", "sha1", "sha256", "email", "email-src", "email-dst"
    ];

    /// <summary>
    /// Used only by GetIndicatorsAsync, which runs each event file's parsing through its CPU
    /// semaphore.
    /// </summary>
    private readonly IResourceManager? _resourceManager;

    public MispFeed(IHttpClientFactory httpClientFactory, ILogger logger, IResourceManager? resourceManager)
        : base(httpClientFactory, logger, false, false)
    {
        _resourceManager = resourceManager;
    }

    /// <summary>
    /// Returns one named stream per event file, named "{uuid}.json". Each stream is left positioned
    /// at its end after the copy, so readers must rewind it first.
    /// </summary>
    public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedContentAsync(Feed feed,
        bool get100Rows = false, long? downloadFromTimestamp = null, int? pageNumber = null, int? limit = null, string collectionPath = null)
    {
        try
        {
            using var client = CreateFeedHttpClient(feed);
            // Trimming and then adding one slash means a source given with or without trailing
            // slashes yields the same base, so "manifest.json" and each event file name are
            // appended cleanly.
            var feedUrl = feed.Source!.TrimEnd('/') + "/";

            var manifestResponse = await client.GetAsync(feedUrl + "manifest.json");
            // Only exactly 200 is accepted; any other status, including other 2xx codes, fails the
            // download.
            if (manifestResponse.StatusCode != HttpStatusCode.OK)
            {
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                    string.Format("Invalid status code returned by remote source for the MISP feed manifest, received status code {0}, expected 200 (OK)", manifestResponse.StatusCode));
            }

            List<string> eventUuids;
            try
            {
                using var manifest = JsonDocument.Parse(await manifestResponse.Content.ReadAsStringAsync());
                // The manifest's root must be a JSON object whose property names are the event
                // uuids. EnumerateObject throws InvalidOperationException on any other root kind,
                // which is why that exception is caught next to JsonException. Ordinal sorting
                // fixes both the download order and which events the 100-event cap keeps.
                eventUuids = manifest.RootElement.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BadRequest,
                    "The MISP feed manifest (manifest.json) is not a valid MISP manifest, error: " + await Utils.GetFirstLineAsync(ex.Message));
            }
            _logger.LogDebug("MISP feed manifest lists {Count} events.", eventUuids.Count);

            if (get100Rows)
            {
                // Because the list is already sorted, the first 100 uuids in ordinal order are the
                // ones previewed.
                eventUuids = eventUuids.Take(100).ToList();
            }

            var files = new List<KeyValuePair<string, MemoryStream>>();
            // Events are fetched one after another. The first event that does not answer 200
            // aborts the whole download, and the streams gathered so far are discarded.
            foreach (var uuid in eventUuids)
            {
                var eventResponse = await client.GetAsync(feedUrl + uuid + ".json");
                if (eventResponse.StatusCode != HttpStatusCode.OK)
                {
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                        string.Format("Invalid status code returned by remote source for MISP event {0}, received status code {1}, expected 200 (OK)", uuid, eventResponse.StatusCode));
                }
                var memStream = new MemoryStream();
                await (await eventResponse.Content.ReadAsStreamAsync()).CopyToAsync(memStream);
                files.Add(new KeyValuePair<string, MemoryStream>(uuid + ".json", memStream));
            }

            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok, files);
        }
        catch (HttpRequestException ex)
        {
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MispFeed->DownloadFeedContentAsync: {Msg}", ex.Message);
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    /// <summary>
    /// formatSettings is not read here, because the MISP layout is fixed. Each file is parsed as
    /// its own task, so results are collected in concurrent bags and attribute order is not
    /// preserved.
    /// </summary>
    public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        var attributes = new ConcurrentBag<MispAttribute>();
        var failedFiles = new ConcurrentBag<string>();
        await Task.WhenAll(feedFiles.Select(file => _resourceManager!.ExecuteWithCpuSemaphoreAsync(async () =>
        {
            try
            {
                // The download leaves each stream at its end; without rewinding, deserialisation
                // would read nothing.
                file.Position = 0;
                var container = await JsonSerializer.DeserializeAsync<MispEventContainer>(file);
                var mispEvent = container?.Event;
                if (mispEvent == null)
                {
                    failedFiles.Add("file without an Event object");
                    return;
                }
                // Loose attributes and those nested in objects are merged into one sequence;
                // either list may be missing.
                var eventAttributes = (mispEvent.Attributes ?? [])
                    .Concat((mispEvent.Objects ?? []).SelectMany(o => o.Attributes ?? []));
                foreach (var attribute in eventAttributes)
                {
                    // Attributes inside an event file carry no Event of their own, so they are
                    // given the containing event. Its Info is then available as the "MISP: event"
                    // attribute.
                    attribute.Event ??= mispEvent;
                    attributes.Add(attribute);
                }
            }
            catch (JsonException ex)
            {
                failedFiles.Add(await Utils.GetFirstLineAsync(ex.Message));
            }
        }, "ParseMispEvent")));

        // A single bad file fails the whole parse. Identical messages from several files are
        // reported once.
        if (!failedFiles.IsEmpty)
        {
            return new ServiceResponse<FeedParsingResult>(false, ResponseStatus.BadRequest,
                "Failed to parse MISP event file(s): " + string.Join("; ", failedFiles.Distinct()));
        }
        return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, await GetFeedParsingResultAsync(attributes));
    }

    /// <summary>
    /// Turns MISP attributes into indicators, counting the ones skipped as unsupported or unknown.
    /// </summary>
    protected async Task<FeedParsingResult> GetFeedParsingResultAsync(IEnumerable<MispAttribute> attributes)
    {
        var result = new FeedParsingResult();
        foreach (var attribute in attributes)
        {
            var indicator = await GetIndicatorAsync(attribute);
            // Each attribute lands in exactly one of the three counts, so TotalIndicatorObjects
            // equals the number of attributes read.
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
                result.Indicators.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicator, await GetIndicatorAttributesAsync(attribute)));
            }
        }
        _logger.LogDebug("Parsed {Count} MISP indicators, skipped {Unsupported} unsupported and {Unknown} unknown attributes.",
            result.Indicators.Count, result.UnsupportedIndicatorsCount, result.UnknownIndicatorsCount);
        return result;
    }

    public override async Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
    {
        var attribute = (MispAttribute)indicatorRecrod;
        // composite types such as ip-dst|port keep their parts apart with a "|"
        var value = (attribute.Value ?? "").Replace('|', ':').Trim().ToLower();
        var type = await Utils.GuessIndicatorTypeAsync(value);
        // The type is guessed from the value alone. An attribute whose value is recognised but
        // whose MISP type is not in SupportedMispTypes becomes NotSupported. One whose value is
        // not recognised stays Unknown, whatever its MISP type.
        if (type != IndicatorType.Unknown && !SupportedMispTypes.Contains(attribute.Type ?? ""))
        {
            type = IndicatorType.NotSupported;
        }
        return new Indicator
        {
            Value = value,
            Type = type,
            UpdatedAt = DateTimeOffset.FromUnixTimeSeconds(attribute.Timestamp).UtcDateTime
        };
    }

    public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
    {
        var attribute = (MispAttribute)indicatorRecrod;
        var attributes = new List<IndicatorAttribute>();
        // Null, empty or whitespace values are skipped, so the list holds only the fields the
        // attribute actually has.
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                attributes.Add(new IndicatorAttribute { Type = IndicatorAttributeType.String, Name = name, Value = value });
            }
        }
        Add("MISP: event", attribute.Event?.Info);
        Add("MISP: category", attribute.Category);
        Add("MISP: type", attribute.Type);
        Add("MISP: comment", attribute.Comment);
        return Task.FromResult<ICollection<IndicatorAttribute>>(attributes);
    }

    /// <summary>
    /// A client with the feed's authentication: its extra headers and, for API-key feeds, the key.
    /// </summary>
    protected virtual HttpClient CreateFeedHttpClient(Feed feed)
    {
        var client = CreateHttpClient(feed);
        foreach (var header in feed.Headers)
        {
            // The values bypass header format validation, so a malformed value is sent as given.
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        }
        if (!string.IsNullOrEmpty(feed.JwtToken))
        {
            // A bearer Authorization header is set only when the feed has a non-empty JwtToken.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", feed.JwtToken);
        }
        return client;
    }
}
