/*
 * A MISP server read through its REST API: each download is one page of
 * POST {url}/attributes/restSearch (JSON body with page, limit and, when given, the timestamp the
 * attributes must be newer than), sent with the API key as the Authorization header. The page is
 * returned as one file; parsing reads response.Attribute and maps attributes as a MISP feed does.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds;

public class MispAPI : MispFeed
{
    public MispAPI(IHttpClientFactory httpClientFactory, ILogger logger)
        : base(httpClientFactory, logger, null)
    {
    }

    public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedContentAsync(Feed feed,
        bool get100Rows = false, long? downloadFromTimestamp = null, int? pageNumber = null, int? limit = null, string collectionPath = null)
    {
        try
        {
            // This calls the override below, so the client carries the raw-key Authorization
            // header when a token is set.
            using var client = CreateFeedHttpClient(feed);
            // Trailing slashes are trimmed first, so a source ending in '/' does not produce a
            // double slash before attributes.
            var searchUrl = feed.Source!.TrimEnd('/') + "/attributes/restSearch";

            var query = new Dictionary<string, object> { ["returnFormat"] = "json" };
            // Paging is sent only with a limit, and the page defaults to 1. For example, limit 500
            // with no page number asks for page 1 of 500. Without a limit, neither page nor limit
            // is sent, even when a page number is given.
            if (limit != null)
            {
                query["page"] = pageNumber ?? 1;
                query["limit"] = limit;
            }
            // The timestamp is sent only when given, so a download without it asks for attributes
            // regardless of age.
            if (downloadFromTimestamp != null)
            {
                query["timestamp"] = downloadFromTimestamp;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, searchUrl) { Content = JsonContent.Create(query) };
            request.Headers.Add("Accept", "application/json");
            var response = await client.SendAsync(request);
            // Any status other than 200 fails the download and carries the received code in the
            // message.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                    string.Format("Invalid status code returned by remote source, received status code {0}, expected 200 (OK)", response.StatusCode));
            }

            var memStream = new MemoryStream();
            // The copy leaves the stream positioned at its end, so GetIndicatorsAsync rewinds each
            // file before reading it.
            await (await response.Content.ReadAsStreamAsync()).CopyToAsync(memStream);
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok,
                new List<KeyValuePair<string, MemoryStream>> { new($"misp-api-page-{pageNumber ?? 1}.json", memStream) });
        }
        catch (HttpRequestException ex)
        {
            // Network failures are returned without logging. Other exceptions are logged before
            // being returned.
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MispAPI->DownloadFeedContentAsync: {Msg}", ex.Message);
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
    {
        var attributes = new List<MispAttribute>();
        // Every file is read and their attributes are merged. One malformed page fails the whole
        // parse and discards the pages already read.
        foreach (var file in feedFiles)
        {
            try
            {
                file.Position = 0;
                using var document = await JsonDocument.ParseAsync(file);
                // The root must hold a "response" object that has an "Attribute" property. If
                // Attribute is not an array, deserialising it throws a JsonException, which is
                // caught below.
                if (!document.RootElement.TryGetProperty("response", out var response) ||
                    response.ValueKind != JsonValueKind.Object ||
                    !response.TryGetProperty("Attribute", out var pageAttributes))
                {
                    return new ServiceResponse<FeedParsingResult>(false, ResponseStatus.BadRequest,
                        "The MISP API answer holds no response.Attribute list.");
                }
                // A JSON null Attribute value adds nothing instead of failing.
                attributes.AddRange(pageAttributes.Deserialize<List<MispAttribute>>() ?? []);
            }
            catch (JsonException ex)
            {
                return new ServiceResponse<FeedParsingResult>(false, ResponseStatus.BadRequest,
                    "Failed to parse the MISP API answer, error: " + await Utils.GetFirstLineAsync(ex.Message));
            }
        }
        // The merged attributes of all pages are mapped in one call to the inherited MISP parsing.
        return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, await GetFeedParsingResultAsync(attributes));
    }

    /// <summary>
    /// MISP takes the API key itself as the Authorization header value, without a scheme.
    /// </summary>
    protected override HttpClient CreateFeedHttpClient(Feed feed)
    {
        // The base client is built first, so its settings stay and only the Authorization header
        // is changed.
        var client = base.CreateFeedHttpClient(feed);
        if (!string.IsNullOrEmpty(feed.JwtToken))
        {
            // Any Authorization value set by the base is cleared first. The raw token is then
            // added without validation, since it has no scheme and would not fit the typed header.
            client.DefaultRequestHeaders.Authorization = null;
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", feed.JwtToken);
        }
        return client;
    }
}
