/*
 * Talks to a TAXII 2.1 server over HTTP: it lists readable collections under each API root, probes
 * how many indicator objects the server returns per request, downloads a collection's indicator
 * pages and maps each page's indicators to Indicator/IndicatorAttribute pairs. GetCollectionsAsync
 * builds CollectionPath values of the form root + "collections/" + id, which
 * DiscoverServerLimitAsync splits back apart and DownloadFeedsFilesAsync extends with "/objects/".
 * Every request goes through the inherited HttpClient, with the shared authenticationHeaderValue
 * and a TAXII Accept header. The download loop follows the envelope's more flag and returns raw
 * page streams that ParseStixFeedJsonFileAsync can decode later. Failures come back as
 * unsuccessful ServiceResponse values, except request errors inside the download loop.
 */
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21
{
    /// <summary>
    /// The constructor fixes DiscoverdTaxiiVersion at 2.1, and SpecVersion turns that into the
    /// match[spec_version] value; the download request also puts it in its Accept header.
    /// </summary>
    public class Taxii21Client : TaxiiClient
    {
        public Taxii21Client(IHttpClientFactory httpClientFactory, string url, string username, string password, bool ignoreTlsErrors, ILogger logger)
            : base(httpClientFactory, url, username, password, ignoreTlsErrors, logger)
        {
            DiscoverdTaxiiVersion = new Version("2.1");
        }

        /// <summary>
        /// Lists readable collections across all API roots. A root that fails is logged and
        /// recorded, and the loop moves on; the call fails only when no readable collection was
        /// found anywhere. For example, if root A returns 401 and root B lists two readable
        /// collections, the result is a success with B's two.
        /// </summary>
        public override async Task<ServiceResponse<ICollection<CollectionInfo>>> GetCollectionsAsync()
        {
            try
            {
                _logger.LogDebug("Running Taxii21Client->GetCollectionsAsync");

                // With no roots there is nothing to query, so this fails before any request is
                // sent.
                if (ApiRoots == null || ApiRoots.Count == 0)
                {
                    _logger.LogDebug("No API Roots available.");
                    return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError, "No API Roots were found.");
                }

                var allCollections = new List<CollectionInfo>();
                var errors = new List<string>();

                // Query each API root and gather the readable collections
                foreach (var apiRootUrl in ApiRoots)
                {
                    // Construct the collections endpoint URL using the discovered API root
                    var collectionsUrl = $"{apiRootUrl}collections/";

                    // No '/' is inserted between the root and "collections/", so each root must
                    // already end in '/'; the same prefix later forms CollectionPath.
                    try
                    {
                        _logger.LogDebug("Discovering collections from API Root: {Url}", collectionsUrl);

                        // Create and use authenticated HTTP request
                        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, collectionsUrl);
                        // This Accept header is pinned to version 2.1 rather than read from
                        // DiscoverdTaxiiVersion.
                        requestMessage.Headers.Authorization = authenticationHeaderValue;
                        requestMessage.Headers.Add("Accept", "application/taxii+json;version=2.1");

                        using var response = await HttpClient.SendAsync(requestMessage);

                        // A non-success status is recorded as "API Root <root>: HTTP <status>",
                        // and the next root is tried.
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = $"API Root {apiRootUrl}: HTTP {response.StatusCode}";
                            _logger.LogWarning("Error discovering collections: {Error}", error);
                            errors.Add(error);
                            continue;
                        }

                        // Parse TAXII 2.1 collections response
                        var content = await response.Content.ReadAsStreamAsync();
                        // Without options, System.Text.Json matches names case-sensitively, which
                        // the exact JsonPropertyName values satisfy; malformed JSON throws
                        // JsonException into the per-root catch.
                        var collectionsResponse = await JsonSerializer.DeserializeAsync<Taxii21CollectionsOutputDto>(content);

                        // A null body or a missing collections array adds nothing. Each readable
                        // entry gets a CollectionPath such as ".../api1/collections/abc" for root
                        // ".../api1/" and id "abc".
                        if (collectionsResponse?.Collections != null)
                        {
                            // Add each collection to the global list with its full path
                            foreach (var collection in collectionsResponse.Collections)
                            {
                                // Only include collections that we can read
                                if (collection.CanRead)
                                {
                                    // Store collection without modifying its ID
                                    allCollections.Add(new CollectionInfo
                                    {
                                        Id = collection.Id,
                                        Title = collection.Title,
                                        CollectionPath = apiRootUrl + "collections/" + collection.Id,
                                        CanRead = collection.CanRead,
                                        CanWrite = collection.CanWrite,
                                        Description = collection.Description
                                    });
                                }
                                else
                                {
                                    // An unreadable collection is only logged and is not counted
                                    // as an error, so a root holding only unreadable collections
                                    // leaves no trace in the final message.
                                    _logger.LogDebug("Skipping collection {Id} as it is not readable", collection.Id);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one root, such as a network failure, malformed JSON or
                        // a bad URL, is caught here so the remaining roots are still tried.
                        var error = $"API Root {apiRootUrl}: {ex.Message}";
                        _logger.LogWarning(ex, "Error discovering collections from {Url}", apiRootUrl);
                        errors.Add(error);
                        // Continue with next API root
                        continue;
                    }
                }

                // If no readable collections were found after checking all API roots
                if (allCollections.Count == 0)
                {
                    // Recorded errors surface only when nothing readable was found; two failed
                    // roots give "No readable collections found. Errors: <first>; <second>".
                    var errorMessage = errors.Count > 0
                        ? "No readable collections found. Errors: " + string.Join("; ", errors)
                        : "No readable collections found in any API root.";

                    return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError, errorMessage);
                }

                // Order collections for consistent output
                var sortedCollections = allCollections.OrderBy(c => c.CollectionPath).ToList();
                // The list was sorted by CollectionPath, so the output groups collections by root
                // and does not depend on query or server order.
                _logger.LogDebug("Discovered {Count} readable collections", sortedCollections.Count);

                return new ServiceResponse<ICollection<CollectionInfo>>(true, ResponseStatus.Ok, sortedCollections);
            }
            catch (Exception ex)
            {
                // Only errors raised outside the per-root try reach here.
                _logger.LogError(ex, "Error in GetCollectionsAsync: {Msg}", ex.Message);
                return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError, "Error discovering collections: " + ex.Message);
            }
        }

        /// <summary>
        /// Probes a collection's per-request limit with one indicator-only request for
        /// requestedLimit items, judging by the object count and the more flag. With 10000
        /// requested: no objects gives 10000; 1000 objects with more=true gives 1000; 40 with
        /// more=false gives 10000; exactly 10000 gives 10000; any other case returns the count.
        /// </summary>
        public override async Task<ServiceResponse<long>> DiscoverServerLimitAsync(string collectionPath, long? downloadFromTimestamp = null, long requestedLimit = 10000)
        {
            try
            {
                _logger.LogDebug("Running limit discovery for TAXII 2.1 collection: {CollectionPath}", collectionPath);

                // Parse collection path to get API root and collection ID
                // Eg: https://example.com/api/v21/collections/my-collection
                // API Root: https://example.com/api/v21/
                // Collection ID: my-collection
                var parts = collectionPath.Split("/collections/");
                // Splitting on "/collections/" gives the root without its trailing slash, which is
                // added back here, and the id; a trailing slash on the id is trimmed. A path
                // without that segment makes parts[1] throw, and the catch below turns that into a
                // failed response.
                var apiRoot = parts[0] + "/";
                var collectionId = parts[1].TrimEnd('/');

                // Build TAXII 2.1 objects request with specified limit
                // Based on TAXII 2.1 spec: https://docs.oasis-open.org/cti/taxii/v2.1/os/taxii-v2.1-os.html#_Toc31107526
                var testUrl = $"{apiRoot}collections/{collectionId}/objects/?match[type]=indicator&limit={requestedLimit}";

                // Add timestamp filtering if provided
                if (downloadFromTimestamp.HasValue)
                {
                    // The value is Unix seconds, rendered as UTC with milliseconds always ".000";
                    // a value outside DateTimeOffset's range throws and ends in the catch.
                    var fromDate = DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value);
                    testUrl += $"&added_after={fromDate:yyyy-MM-ddTHH:mm:ss.fffZ}";
                }

                _logger.LogDebug("Limit discovery request URL: {Url}", testUrl);

                // Create and use authenticated HTTP request
                using var requestMessage = new HttpRequestMessage(HttpMethod.Get, testUrl);
                requestMessage.Headers.Authorization = authenticationHeaderValue;
                requestMessage.Headers.Add("Accept", "application/taxii+json;version=2.1");

                using var response = await HttpClient.SendAsync(requestMessage);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Limit discovery failed with HTTP {StatusCode}", response.StatusCode);
                    return new ServiceResponse<long>(false, ResponseStatus.BackendError, $"HTTP {response.StatusCode} during limit discovery");
                }

                // Position is reset so deserialization starts at the first byte, wherever
                // ToMemoryStreamAsync left it.
                var memStream = await response.Content.ToMemoryStreamAsync();
                memStream.Position = 0;

                // Parse TAXII 2.1 objects response
                // Based on TAXII 2.1 spec: https://docs.oasis-open.org/cti/taxii/v2.1/os/taxii-v2.1-os.html#_Toc31107526
                var envelope = await JsonSerializer.DeserializeAsync<Taxii21Envelope>(memStream);

                // An empty page says nothing about the limit, so the requested value is kept.
                if (envelope?.Objects == null || !envelope.Objects.Any())
                {
                    _logger.LogDebug("No objects in limit discovery response, using requested limit: {Limit}", requestedLimit);
                    return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                }

                var actualCount = envelope.Objects.Count;

                // Check if server returned fewer objects than requested but with more=true
                // This indicates the server has a lower limit than requested
                if (envelope.More == true && actualCount < requestedLimit)
                {
                    _logger.LogDebug(
                        "TAXII 2.1 server limit discovered: Server returned {Actual} objects with more=true when {Requested} were requested. Server imposes a limit of {Actual} items per request.",
                        actualCount, requestedLimit, actualCount);
                    return new ServiceResponse<long>(true, ResponseStatus.Ok, actualCount);
                }

                // If more is false and we got fewer objects than requested,
                // the collection is simply smaller than the requested limit
                if (envelope.More == false && actualCount < requestedLimit)
                {
                    _logger.LogDebug(
                        "Collection has {Actual} objects (less than requested {Requested}), more=false. Using requested limit {Requested} for optimal performance.",
                        actualCount, requestedLimit, requestedLimit);
                    // For example, 40 objects with more=false means the whole collection fit, so
                    // 10000 is kept rather than shrinking the limit to 40.
                    return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                }

                // If we got exactly the limit, the requested limit is supported
                if (actualCount == requestedLimit)
                {
                    _logger.LogDebug(
                        "Server returned exactly {Limit} items (more={More}). Using this as the effective limit.",
                        requestedLimit, envelope.More);
                    return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                }

                // For other edge cases, use the actual count when available, otherwise the requested limit
                _logger.LogDebug(
                    "Unexpected condition: actualCount={Actual}, requestedLimit={Requested}, more={More}",
                    actualCount, requestedLimit, envelope.More);
                // This is reached when more objects came back than were requested, or fewer with
                // more absent; actualCount is above zero here, so the count is returned.
                return new ServiceResponse<long>(true, ResponseStatus.Ok, actualCount > 0 ? actualCount : requestedLimit);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during TAXII 2.1 server limit discovery: {Msg}", ex.Message);
                return new ServiceResponse<long>(false, ResponseStatus.BackendError, "Error during limit discovery: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads every indicator page of a collection, starting from an optional page/limit
        /// offset and added_after time, and returns each page body as a ("page", stream) pair in
        /// download order. A failed status or an unparseable page fails the whole call and drops
        /// the pages already read.
        /// </summary>
        public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedsFilesAsync(long? downloadFromTimestamp = null, int? page = null, int? limit = null, string? collectionPath = null)
        {
            _logger.LogTraceIfDebugBuild("Running TaxiiFeed->Taxii21Client->DownloadFeedsFilesAsync");

            var downloadedFiles = new List<KeyValuePair<string, MemoryStream>>();
            string? nextPageUrl = null;
            // firstPage makes the query-building branch run only once; later passes happen only
            // with a non-empty nextPageUrl, as the loop condition requires.
            var firstPage = true;

            // Calculate the offset from the page and limit
            var offset = page * limit;

            // page * limit is null if either is null, so an offset is sent only when both are
            // given: page 3 with limit 500 gives offset 1500, and page 0 gives 0, which is left
            // out.
            do
            {
                Uri? nextPageUri = null;

                // If we have a next page URL from the previous response, use it
                if (!string.IsNullOrEmpty(nextPageUrl))
                {
                    _logger.LogDebug("Using next page URL for pagination: {NextPageUrl}", nextPageUrl);
                    // A next URL taken from the previous page is used as is, with no filters
                    // added.
                    nextPageUri = new Uri(nextPageUrl);
                }
                else if (firstPage)
                {
                    // First request - build the objects URL of the collection path as provided in discovery.
                    // Use provided collectionPath if specified, otherwise fall back to Url
                    var targetPath = (collectionPath ?? Url).TrimEnd('/') + "/objects/";
                    // A trailing '/' is trimmed before "/objects/" is appended, so
                    // ".../collections/abc/" becomes ".../collections/abc/objects/" rather than
                    // doubling the slash.
                    _logger.LogDebug("First page request for TAXII 2.1 feed at: {Url}", targetPath);

                    // If parameters are provided, build a query string according to TAXII 2.1 spec
                    if (downloadFromTimestamp != null || offset != null || limit != null)
                    {
                        // Parameters are joined in the order added_after, limit, offset,
                        // match[type], match[spec_version]; limit 500 with page 2 gives
                        // "limit=500&offset=1000&match[type]=indicator&match[spec_version]=2.1".
                        var uriBuilder = new UriBuilder(targetPath);

                        // Add query parameters for TAXII 2.1
                        var queryParams = new List<string>();

                        if (downloadFromTimestamp != null)
                        {
                            // WebUtility.UrlEncode turns the colons into %3A.
                            var fromDate = DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                            var encodedFromDate = WebUtility.UrlEncode(fromDate);
                            queryParams.Add("added_after=" + encodedFromDate);

                            _logger.LogDebug("Using timestamp filter: >= {From}",
                                DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value).ToString());
                        }

                        // Add limit parameter if specified
                        // The validation should have previously caught the limit parameter being greater than 10,000
                        if (limit != null)
                        {
                            queryParams.Add($"limit={limit}");
                            _logger.LogDebug("Using limit filter: {Limit}", limit);
                        }

                        // Add offset parameter if specified
                        if (offset != null && offset > 0)
                        {
                            queryParams.Add($"offset={offset}");
                            _logger.LogDebug("Using offset filter: {Offset}", offset);
                        }

                        // Always filter for indicators only
                        queryParams.Add("match[type]=indicator");
                        _logger.LogDebug("Filtering for indicator objects only");

                        // Add specification version match
                        queryParams.Add($"match[spec_version]={SpecVersion}");

                        // Combine all parameters
                        uriBuilder.Query = string.Join("&", queryParams);
                        nextPageUri = uriBuilder.Uri;
                    }
                    else
                    {
                        // Use URL as provided without filters, using provided path
                        _logger.LogDebug("Using path-based URL for first page request: {Url} (no limits applied)", targetPath);
                        // Without filters, no limit is sent, so BuildNextPageUrl has nothing to
                        // step by and paging continues only through a full next URL from the
                        // server.
                        nextPageUri = new Uri(targetPath);
                    }

                    firstPage = false;
                }

                _logger.LogDebug("Requesting page: {PageUrl}", nextPageUri?.ToString());

                // Create the request with headers before sending
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, nextPageUri);
                requestMessage.Headers.Authorization = authenticationHeaderValue;
                requestMessage.Headers.Add("Accept", "application/taxii+json;version=" + DiscoverdTaxiiVersion);

                // Exceptions from SendAsync, such as network failures or timeouts, are not caught
                // in this method and reach the caller.
                var response = await HttpClient.SendAsync(requestMessage);

                // A failed status on any page ends the download with a failure whose message names
                // only the host.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Error while downloading a file: {ResponseReasonPhrase}", response.ReasonPhrase);

                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, $"The host returned a failed status code ({response.StatusCode}) when downloading File Feed from: {nextPageUri?.Host}");
                }

                var memStream = await response.Content.ToMemoryStreamAsync();
                memStream.Position = 0;

                // Parse TAXII 2.1 envelope (not NDJSON!)
                var stixResult = await ParseStixFeedJsonFileAsync(memStream);
                // The page is parsed here only to check it and log counts; the raw stream is what
                // gets returned, not these indicators.
                if (!stixResult.Success)
                {
                    _logger.LogError("Failed to parse STIX 2.1 feed response for page request: {NextPageUri}", nextPageUri?.ToString());
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, "This software does not currently understand the version downloaded from the host.");
                }

                var indicators = stixResult.Data.Item1;
                var unsupportedIndicatorsCount = stixResult.Data.Item2;
                var unknownIndicatorsCount = stixResult.Data.Item3;

                if (indicators.Count == 0)
                {
                    _logger.LogDebug("No indicator objects in TAXII 2.1 response. Skipped {UnsupportedIndicatorsCount} unsupported and {UnknownIndicatorsCount} unknown indicators", unsupportedIndicatorsCount, unknownIndicatorsCount);
                }

                _logger.LogDebug("Found {IndicatorCount} valid indicator objects in TAXII 2.1 response", indicators.Count + unsupportedIndicatorsCount + unknownIndicatorsCount);

                // The page is passed on as the TAXII 2.1 envelope it came in; TaxiiFeed.GetIndicatorsAsync
                // parses it with ParseStixFeedJsonFileAsync, as above.
                _logger.LogDebug("Adding the TAXII 2.1 envelope of this page to the return collection");
                // Parsing moved the stream's position, so it is rewound before the stream is
                // stored. Every page uses the key "page", so only list order tells pages apart.
                memStream.Position = 0;
                downloadedFiles.Add(new KeyValuePair<string, MemoryStream>("page", memStream));

                // Check for pagination through the "more" field and get the "next" URL
                string? currentResponseJson = null;

                try
                {
                    // ToArray copies the whole buffer regardless of Position, so the rewind above
                    // stays intact for later readers.
                    currentResponseJson = System.Text.Encoding.UTF8.GetString(memStream.ToArray());
                    var envelope = JsonSerializer.Deserialize<Taxii21Envelope>(currentResponseJson);

                    // Only more == true continues paging; false or a missing more ends the loop.
                    if (envelope?.More == true)
                    {
                        // TAXII 2.1 uses "next" URL parameter for pagination
                        var nextUrl = ExtractNextPageUrl(envelope) ?? BuildNextPageUrl(nextPageUri?.ToString() ?? collectionPath ?? Url, SpecVersion);

                        // The envelope's next is used when it is a full http(s) URL; otherwise the
                        // offset steps on from the URL just requested, so limit=500&offset=1000
                        // leads to offset=1500.
                        if (!string.IsNullOrEmpty(nextUrl))
                        {
                            nextPageUrl = nextUrl;
                            _logger.LogDebug("More data available, next page URL: {NextUrl}", nextUrl);
                        }
                        else
                        {
                            // The pages gathered so far are still returned.
                            nextPageUrl = null;
                            _logger.LogDebug("More data available but no next URL found, ending pagination");
                        }
                    }
                    else
                    {
                        nextPageUrl = null;
                        _logger.LogDebug("No more data available (more=false)");
                    }
                }
                catch (JsonException ex)
                {
                    // If we can't parse JSON, assume no more data
                    _logger.LogWarning(ex, "Error parsing response JSON for pagination check");
                    // The page stays in the result; only paging stops.
                    nextPageUrl = null;

                    // Print the original response JSON for debugging
                    _logger.LogDebug("Original response JSON: {OriginalResponseJson}", currentResponseJson);
                }

            } while (!string.IsNullOrEmpty(nextPageUrl));

            _logger.LogDebug("Downloaded {Count} files from TAXII 2.1 feed", downloadedFiles.Count);
            _logger.LogTraceIfDebugBuild("Exiting TaxiiFeed->Taxii21Client->DownloadFeedsFilesAsync with generic valid indicator object for next step");

            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok, downloadedFiles);
        }

        /// <summary>
        /// The STIX version requested with match[spec_version], the version this client speaks.
        /// </summary>
        private string SpecVersion => DiscoverdTaxiiVersion.ToString();

        /// <summary>
        /// The envelope's next value when the server gives it as a full URL, else null.
        /// </summary>
        private static string? ExtractNextPageUrl(Taxii21Envelope envelope)
        {
            // Uri.TryCreate fails on null or relative values, and the scheme check rejects other
            // absolute schemes, so a next value that is a bare token returns null.
            return Uri.TryCreate(envelope.Next, UriKind.Absolute, out var nextUri) &&
                   (nextUri.Scheme == Uri.UriSchemeHttp || nextUri.Scheme == Uri.UriSchemeHttps)
                ? nextUri.ToString()
                : null;
        }

        /// <summary>
        /// The URL of the page after the given one when it pages by limit: offset moved on by limit,
        /// spec version kept. Null when the URL has no limit to page by.
        /// </summary>
        private static string? BuildNextPageUrl(string currentUrl, string specVersion)
        {
            // Query pairs are split at the first '=' only, so a value containing '=' stays whole.
            var uriBuilder = new UriBuilder(currentUrl);
            var queryParams = uriBuilder.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToList();
            var limitParam = queryParams.FirstOrDefault(p => p[0] == "limit");
            // A positive integer limit is required: "limit=500" with no offset gives offset 500,
            // while "limit=0", "limit=abc" or no limit returns null, which ends paging.
            if (limitParam == null || limitParam.Length < 2 || !long.TryParse(limitParam[1], out var limit) || limit <= 0)
            {
                return null;
            }
            var offsetParam = queryParams.FirstOrDefault(p => p[0] == "offset");
            var offset = offsetParam != null && offsetParam.Length == 2 && long.TryParse(offsetParam[1], out var currentOffset) ? currentOffset : 0;

            // The old offset and spec version are removed, the latter in raw and percent-encoded
            // form, then both are appended once at the end; other parameters keep their order and
            // text.
            queryParams.RemoveAll(p => p[0] == "offset" || p[0] == "match[spec_version]" || p[0] == "match%5Bspec_version%5D");
            queryParams.Add(["offset", (offset + limit).ToString()]);
            queryParams.Add(["match[spec_version]", specVersion]);
            uriBuilder.Query = string.Join("&", queryParams.Select(p => string.Join("=", p)));
            return uriBuilder.Uri.ToString();
        }

        /// <summary>
        /// Reads one TAXII 2.1 envelope, keeps objects typed "indicator", maps each with
        /// IndicatorMapper and returns pairs plus the NotSupported and Unknown counts. For example,
        /// 10 objects of which 7 are indicators, 1 NotSupported and 2 Unknown, give 4 pairs with
        /// counts 1 and 2; the 3 other objects are counted nowhere.
        /// </summary>
        public override async Task<ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>> ParseStixFeedJsonFileAsync(MemoryStream fileMemStream)
        {
            try
            {
                _logger.LogTraceIfDebugBuild("Running TaxiiFeed->Taxii21Client->ParseStixFeedJsonFileAsync");

                var indicators = new List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>();
                var unsupportedIndicatorsCount = 0;
                var unknownIndicatorsCount = 0;

                // The stream is rewound so the result doesn't depend on where the caller left it.
                fileMemStream.Position = 0;
                var envelope = await JsonSerializer.DeserializeAsync<Taxii21Envelope>(fileMemStream);

                // Check if this is a valid TAXII 2.1 envelope
                if (envelope?.Objects == null || !envelope.Objects.Any())
                {
                    _logger.LogDebug("No objects found in TAXII 2.1 response");
                    return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>(
                        true, ResponseStatus.Ok, (indicators, unsupportedIndicatorsCount, unknownIndicatorsCount));
                }

                // Filter for indicator objects only and parse them
                var indicatorObjects = envelope.Objects
                    .Where(x => x.Type == "indicator")
                    .ToList();

                _logger.LogDebug("Found {Count} indicator objects in STIX 2.1 Envelope from total objects of {TotalCount}",
                    indicatorObjects.Count, envelope.Objects.Count);

                foreach (var indicatorObj in indicatorObjects)
                {
                    var indicatorResponse = await IndicatorMapper<Stix21IndicatorSDO>(indicatorObj);

                    if (indicatorResponse.Type == IndicatorType.NotSupported)
                    {
                        _logger.LogTraceIfDebugBuild("Skipped NotSupported indicator with value: {Value}", indicatorResponse.Value);
                        unsupportedIndicatorsCount++;
                        continue;
                    }

                    if (indicatorResponse.Type == IndicatorType.Unknown) {
                        _logger.LogTraceIfDebugBuild("Skipped Unknown indicator with value: {Value}", indicatorResponse.Value);
                        unknownIndicatorsCount++;
                        continue;
                    }

                    // If we got here, the indicator is valid.
                    // We need to construct a final Indicator and a final IndicatorAttribute

                    // Build indicator attributes
                    var indicatorAttrList = new List<IndicatorAttribute>();
                    // If an object typed "indicator" is not a Stix21IndicatorSDO, the cast throws
                    // and the general catch fails the whole envelope.
                    indicatorAttrList.AddRange(GetStixIndicatorAttributes((Stix21IndicatorSDO)indicatorObj));

                    indicators.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicatorResponse, indicatorAttrList));
                    _logger.LogTraceIfDebugBuild("Added indicator with value: {Value}", indicatorResponse.Value);
                }

                _logger.LogDebug("Parsed {Count} indicators in STIX 2.1 envelope. Skipped {UnsupportedIndicatorsCount} unsupported and {UnknownIndicatorsCount} unknown indicators.",
                    indicators.Count, unsupportedIndicatorsCount, unknownIndicatorsCount);
                _logger.LogTraceIfDebugBuild("Exiting TaxiiFeed->Taxii21Client->ParseStixFeedJsonFileAsync");

                return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>(
                    true, ResponseStatus.Ok, (indicators, unsupportedIndicatorsCount, unknownIndicatorsCount));
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Error while deserializing Feed json TaxiiFeed->Taxii21Client->ParseStixFeedJsonFileAsync: {Msg}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                // Print the content of the file in debug for troubleshooting
                fileMemStream.Position = 0;
                // ASCII decoding shows any non-ASCII byte as '?'.
                _logger.LogDebug("{Content}", Encoding.ASCII.GetString(fileMemStream.ToArray()));

                return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>(
                    false, ResponseStatus.BackendError, "Unexpected error encountered while parsing STIX 2.1 feed bundle file.");
            }
            catch (Exception ex)
            {
                // Other exceptions share the JSON error's message, so only the log tells the two
                // apart.
                _logger.LogError(ex, "Error in TaxiiFeed->Taxii21Client->ParseStixFeedJsonFileAsync: {Msg}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>(
                    false, ResponseStatus.BackendError, "Unexpected error encountered while parsing STIX 2.1 feed bundle file.");
            }
        }
    }
}
