/*
 * Talks to a TAXII 2.0 server over HTTP to list readable collections, probe how many objects the
 * server returns per request, download indicator objects page by page into memory streams, and
 * turn each downloaded STIX bundle into indicators with attributes. Every request reuses the
 * inherited HttpClient and authorization header and sets a TAXII or STIX 2.0 Accept header.
 * GetCollectionsAsync needs ApiRoots to be filled already. DiscoverServerLimitAsync and
 * DownloadFeedsFilesAsync split the collection paths it builds back into a root and an id. Each
 * stream DownloadFeedsFilesAsync returns can then be passed to ParseStixFeedJsonFileAsync. The
 * public methods catch exceptions and report them as unsuccessful ServiceResponse values.
 */
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20
{

    /// <summary>
    /// The members used here but not declared here come from TaxiiClient: ApiRoots, Url,
    /// HttpClient, authenticationHeaderValue and _logger.
    /// </summary>
    public class Taxii20Client : TaxiiClient
    {
        /// <summary>
        /// Passes every connection setting to the base unchanged and only records that this client
        /// speaks TAXII 2.0.
        /// </summary>
        public Taxii20Client(IHttpClientFactory httpClientFactory, string url, string username, string password, bool ignoreTlsErrors, ILogger logger)
                        : base(httpClientFactory, url, username, password, ignoreTlsErrors, logger)
        {
            DiscoverdTaxiiVersion = new Version("2.0");
        }

        /// <summary>
        /// Walks each known API root, asks its collections endpoint for the collection list, and
        /// keeps only readable collections. When one root fails, by HTTP status or by exception,
        /// the error is recorded and the remaining roots are still tried. Those errors reach the
        /// caller only when no collection at all was found.
        /// </summary>
        public override async Task<ServiceResponse<ICollection<CollectionInfo>>> GetCollectionsAsync()
        {
            try
            {
                _logger.LogDebug("Running Taxii20Client->GetCollectionsAsync");

                // Discovery cannot start without API roots, so a null or empty list fails at once
                // with BackendError.
                if (ApiRoots == null || ApiRoots.Count == 0)
                {
                    _logger.LogDebug("No API Roots available.");
                    return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError, "No API Roots were found.");
                }

                var allCollections = new List<CollectionInfo>();
                var errors = new List<string>();

                // The ApiRoots list should already contain all available API roots from the TAXII server
                // No need to query the root URL again as that's exactly what we did when getting ApiRoots

                // Iterate through all API Roots to discover collections
                foreach (var apiRootUrl in ApiRoots)
                {
                    // The root URL is joined to collections/ with no separator added, so a root
                    // such as root/api1/ gives root/api1/collections/.
                    var collectionsUrl = $"{apiRootUrl}collections/";

                    try
                    {
                        _logger.LogDebug("Discovering collections from API Root: {Url}", collectionsUrl);

                        using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, collectionsUrl))
                        {
                            requestMessage.Headers.Authorization = this.authenticationHeaderValue;
                            // The collections endpoint answers with the TAXII media type, while
                            // the objects endpoints below ask for the STIX one.
                            requestMessage.Headers.Add("Accept", "application/vnd.oasis.taxii+json; version=2.0");

                            using (var response = await HttpClient.SendAsync(requestMessage))
                            {
                                // A non-success status on one root is recorded and skipped; it
                                // does not abort discovery on the other roots.
                                if (!response.IsSuccessStatusCode)
                                {
                                    var error = $"API Root {apiRootUrl}: HTTP {response.StatusCode}";
                                    _logger.LogWarning("Error discovering collections: {Error}", error);
                                    errors.Add(error);
                                    continue;
                                }

                                var resultStream = await response.Content.ReadAsStreamAsync();
                                // A body whose collections list is missing or null adds nothing
                                // and raises no error.
                                var collections = await JsonSerializer.DeserializeAsync<Taxii20CollectionsOutputDto>(resultStream);

                                if (collections?.Collections != null)
                                {
                                    foreach (var collection in collections.Collections)
                                    {
                                        // Only include readable collections
                                        if (collection.CanRead)
                                        {
                                            // CollectionPath has the form apiRoot + collections/ +
                                            // id, the shape that DiscoverServerLimitAsync and
                                            // DownloadFeedsFilesAsync later split on
                                            // /collections/.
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
                                            _logger.LogDebug("Skipping collection {Id} as it is not readable", collection.Id);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions for a single root, such as network failures or invalid JSON,
                        // are caught here so that one bad root does not end the loop.
                        var error = $"API Root {apiRootUrl}: {ex.Message}";
                        _logger.LogWarning(ex, "Error discovering collections from {Url}", apiRootUrl);
                        errors.Add(error);
                    }
                }

                // If we didn't find any collections, return an error if we had errors
                if (allCollections.Count == 0)
                {
                    // Errors are reported only when nothing readable was found. If at least one
                    // collection was found, failures on other roots are logged, but the call still
                    // succeeds.
                    var errorMessage = errors.Count > 0
                        ? "No readable collections found. Errors: " + string.Join("; ", errors)
                        : "No readable collections found in any API root.";
                    return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError, errorMessage);
                }

                // Return all collections sorted by collection path
                var uniqueCollections = allCollections.OrderBy(c => c.CollectionPath).ToList();
                // The list returned covers every readable collection from every root, ordered by
                // CollectionPath.
                _logger.LogDebug("Discovered {Count} readable collections", uniqueCollections.Count);
                return new ServiceResponse<ICollection<CollectionInfo>>(true, ResponseStatus.Ok, uniqueCollections);
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-root handler and turns it into a
                // BackendError response that carries the exception message.
                _logger.LogError(ex, "Error in GetCollectionsAsync: {Msg}", ex.Message);
                return new ServiceResponse<ICollection<CollectionInfo>>(false, ResponseStatus.BackendError,
                    $"Error discovering collections: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a single request for indicator items 0 to requestedLimit-1 and reads the
        /// Content-Range of the reply to pick a per-request item count. collectionPath must contain
        /// /collections/, as GetCollectionsAsync builds it. The optional Unix-seconds timestamp
        /// adds the same added_after filter the download uses, so the probe sees the same set of
        /// objects.
        /// </summary>
        public override async Task<ServiceResponse<long>> DiscoverServerLimitAsync(string collectionPath, long? downloadFromTimestamp = null, long requestedLimit = 10000)
        {
            try
            {
                _logger.LogDebug("Running limit discovery for TAXII 2.0 collection: {CollectionPath}", collectionPath);

                // Build objects URL for TAXII 2.0
                var urlParts = collectionPath.Split("/collections/");
                // For example, root/api1/collections/abc/ splits into root/api1 and abc/. That
                // gives the objects URL root/api1/collections/abc/objects/?match[type]=indicator.
                var serverRootUrl = urlParts[0] + "/";
                var collectionId = urlParts[1].TrimEnd('/');
                var objectsUrl = $"{serverRootUrl}collections/{collectionId}/objects/?match[type]=indicator";

                // Add filtering clause for downloadFromTimestamp var if requested
                if (downloadFromTimestamp != null)
                {
                    // FromUnixTimeSeconds yields a zero offset, so the formatted time is UTC,
                    // marked by the literal Z. The milliseconds always format as .000 because the
                    // input is whole seconds.
                    var addedAfterDate = DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value);
                    objectsUrl += $"&added_after={addedAfterDate:yyyy-MM-ddTHH:mm:ss.fffZ}";
                }

                _logger.LogDebug("Limit discovery request URL: {Url}", objectsUrl);

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, objectsUrl))
                {
                    // For limit discovery, we'll request requestedLimit objects to see what the server returns
                    // This gives us the clearest indication of the actual limit
                    requestMessage.Headers.Authorization = this.authenticationHeaderValue;
                    // The objects endpoint returns a STIX bundle, hence the STIX rather than the
                    // TAXII media type.
                    requestMessage.Headers.Add("Accept", "application/vnd.oasis.stix+json; version=2.0");
                    // The range items=0-(requestedLimit-1) asks for exactly requestedLimit items,
                    // for example 0-9999 for the default 10000. The unit is changed from bytes to
                    // items, as TAXII 2.0 pagination uses.
                    requestMessage.Headers.Range = new RangeHeaderValue(0, requestedLimit - 1);
                    requestMessage.Headers.Range.Unit = "items";

                    using (var response = await HttpClient.SendAsync(requestMessage))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            _logger.LogWarning("Limit discovery failed with HTTP {StatusCode}", response.StatusCode);
                            return new ServiceResponse<long>(false, ResponseStatus.BackendError,
                                $"HTTP {response.StatusCode} during limit discovery");
                        }

                        // Parse Content-Range header to determine server limit
                        var contentRange = response.Content.Headers.ContentRange;
                        // With no Content-Range the reply gives no sign of a cap, so the requested
                        // limit is returned unchanged.
                        if (contentRange == null)
                        {
                            _logger.LogDebug("No Content-Range header in limit discovery response, using requested limit: {Limit}", requestedLimit);
                            return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                        }


                        // Calculate the actual number of items returned
                        var actualReturned = contentRange.To!.Value - contentRange.From!.Value + 1;
                        // The code expects both range ends to be present; if either is missing,
                        // .Value throws and the outer catch returns a failure. For example, a
                        // reply of items 0-999/5000 gives actualReturned 1000 and totalAvailable
                        // 5000.
                        var totalAvailable = contentRange.Length;

                        // If actual returned is less than requested, this indicates the server's limit
                        if (totalAvailable != null && actualReturned < totalAvailable)
                        {
                            // Fewer items came back than exist, so the returned count is used as
                            // the server's cap. With 0-999/5000 the result is 1000.
                            _logger.LogDebug("TAXII 2.0 server limit discovered: Server returned items {From}-{To} " +
                                "(total available: {Total}) when 0-{RequestedTo} were requested. " +
                                "Server imposes a limit of {Actual} items per request.",
                                contentRange.From, contentRange.To, totalAvailable.Value, requestedLimit - 1, actualReturned);

                            return new ServiceResponse<long>(true, ResponseStatus.Ok, actualReturned);
                        }

                        // If the whole collection fits in one request, keep the requested limit to avoid future complications if collection grows over limit
                        if (totalAvailable != null && actualReturned == totalAvailable && actualReturned < requestedLimit)
                        {
                            // The whole collection came back in one reply. For example, 0-299/300
                            // with 10000 requested returns 10000, not 300.
                            _logger.LogDebug("Collection has {Total} objects (less than requested {Requested1}). " +
                                "Using requested limit {Requested2} for optimal performance.", totalAvailable.Value, requestedLimit, requestedLimit);
                            return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                        }

                        // If actual returned equals requested, server can handle at least this many
                        if (actualReturned == requestedLimit)
                        {
                            // Reached when the total is unknown or no larger than what came back,
                            // and the full requested count was returned, so nothing points to a
                            // smaller cap.
                            _logger.LogDebug("Server returned exactly {Limit} items (Content-Range: {From}-{To}/{Total}). Using this as the effective limit.",
                                requestedLimit, contentRange.From, contentRange.To, totalAvailable?.ToString() ?? "unknown");
                            return new ServiceResponse<long>(true, ResponseStatus.Ok, requestedLimit);
                        }

                        // Default fallback - use actual returned or requested
                        _logger.LogDebug("Unexpected Content-Range: {From}-{To}/{Total}, requested: 0-{RequestedTo}",
                            contentRange.From, contentRange.To, totalAvailable?.ToString() ?? "unknown", requestedLimit - 1);

                        // Any other shape falls through to here. For example, items 0-499 with no
                        // total returns 500, and a count of zero or less falls back to
                        // requestedLimit.
                        return new ServiceResponse<long>(true, ResponseStatus.Ok, actualReturned > 0 ? actualReturned : requestedLimit);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers malformed collection paths, missing range ends and network errors alike,
                // and reports them all as BackendError.
                _logger.LogError(ex, "Error during TAXII 2.0 server limit discovery: {Msg}", ex.Message);
                return new ServiceResponse<long>(false, ResponseStatus.BackendError,
                    $"Error during limit discovery: {ex.Message}");
            }
        }

        /// <summary>
        /// Downloads the collection's indicator objects page by page and keeps each response body
        /// as a separate named MemoryStream. page selects the zero-based first page, limit sets the
        /// page size (default 10000), and collectionPath falls back to the client's Url. The loop
        /// ends on 204 No Content, when Content-Range shows the last item was reached, or when an
        /// empty body arrives with no Content-Range. A non-success status returns failure without
        /// the pages fetched so far.
        /// </summary>
        public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedsFilesAsync(long? downloadFromTimestamp = null,
                                                                                                 int? page = null, int? limit = null, string? collectionPath = null)
        {
            var downloadedFilesBag = new List<KeyValuePair<string, MemoryStream>>();

            try
            {
                _logger.LogTraceIfDebugBuild("Running TaxiiFeed->Taxii20Client->DownloadFeedsFilesAsync");

                // use provided collectionpath or else the client's URL
                collectionPath ??= Url;

                // Build objects URL for TAXII 2.0
                var urlParts = collectionPath.Split("/collections/");
                // A path without /collections/ cannot be split into a root and an id, so it is
                // rejected before any request is sent.
                if (urlParts.Length < 2)
                {
                    _logger.LogError("Invalid collection path format for TAXII 2.0: {CollectionPath}", collectionPath);
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                        "Invalid collection path format for TAXII 2.0");
                }

                var serverRootUrl = $"{urlParts[0]}/";
                var collectionId = urlParts[1].TrimEnd('/');
                var objectsUrl = $"{serverRootUrl}collections/{collectionId}/objects/?match[type]=indicator";

                // Add filtering clause for downloadFromTimestamp var if requested
                if (downloadFromTimestamp.HasValue)
                {
                    var addedAfterDate = DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value);
                    objectsUrl += $"&added_after={addedAfterDate:yyyy-MM-ddTHH:mm:ss.fffZ}";
                }

                _logger.LogDebug("Request URL being used to download collection objects: {Url}", objectsUrl);

                // Set up pagination parameters
                long pageSize = limit ?? 10000;
                // currentPage counts zero-based pages and also multiplies the range offset. It is
                // advanced when each page's file name is built.
                long currentPage = page ?? 0;

                _logger.LogDebug("Page size: {page}; Current Page: {currentPage}", pageSize, currentPage);

                // Continue fetching while we have more pages
                bool hasMoreObjects = true;
                // The token starts empty, so the first request uses objectsUrl as it is. A
                // non-empty token would be appended as the next parameter.
                string? continuationToken = string.Empty;
                while (hasMoreObjects)
                {
                    _logger.LogDebug("Downloading data for page {page}", currentPage);

                    // Create URL with continuation token or use original URL for first page
                    var url = string.IsNullOrEmpty(continuationToken)
                        ? objectsUrl
                        : $"{objectsUrl}&next={continuationToken}";

                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        requestMessage.Headers.Authorization = this.authenticationHeaderValue;
                        requestMessage.Headers.Add("Accept", "application/vnd.oasis.stix+json; version=2.0");
                        // The range covers pageSize items starting at pageSize*currentPage. With a
                        // size of 10000, page 0 asks for 0-9999 and page 2 asks for 20000-29999.
                        requestMessage.Headers.Range = new RangeHeaderValue(pageSize * currentPage, pageSize + (pageSize * currentPage) - 1);
                        requestMessage.Headers.Range.Unit = "items";

                        using (var response = await HttpClient.SendAsync(requestMessage))
                        {
                            _logger.LogDebug("Got response status code: {statuscode}", response.StatusCode);

                            // if no data found return
                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                // A 204 reply ends the download successfully and keeps the pages
                                // already gathered.
                                _logger.LogDebug("No content downloaded. ending requests");
                                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok,
                                    (ICollection<KeyValuePair<string, MemoryStream>>)downloadedFilesBag);
                            }

                            // Any other non-success status fails the whole call, and the streams
                            // gathered so far are not returned.
                            if (!response.IsSuccessStatusCode)
                            {
                                _logger.LogWarning("Download of page {page} failed with HTTP {StatusCode}", currentPage, response.StatusCode);
                                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                                    $"HTTP {response.StatusCode} while downloading STIX 2.0 file(s).");
                            }

                            // Log content-range
                            _logger.LogInformation("Downloaded {statuscode}; Content-Range: {range}/{total}",
                                                    response.StatusCode,
                                                    response.Content.Headers.ContentRange?.ToString() ?? "unknown",
                                                    response.Content.Headers.ContentRange?.Length?.ToString() ?? "unknown");

                            // The body is copied into a new MemoryStream held by the returned
                            // list, so it stays readable after the response is disposed. Its
                            // Position is left at the end, and ParseStixFeedJsonFileAsync resets
                            // it.
                            var result = await response.Content.ReadAsStreamAsync();
                            var resultMemStream = new MemoryStream();
                            await result.CopyToAsync(resultMemStream);
                            result.Close();

                            // ++currentPage advances the page before formatting, so the first page
                            // is named ...-0001.json, padded to four digits. With a timestamp the
                            // name also carries the added_after day as yyyyMMdd.
                            var fileId = $"indicators-objects-taxii20{(downloadFromTimestamp != null ? $"-added_after_{DateTimeOffset.FromUnixTimeSeconds(downloadFromTimestamp.Value):yyyyMMdd}" : "")}-{++currentPage:D4}.json";
                            downloadedFilesBag.Add(new KeyValuePair<string, MemoryStream>(fileId, resultMemStream));

                            // Check for more pages or continuation
                            hasMoreObjects = false;
                            // Both are reset for each page, so only the checks below decide
                            // whether another request follows.
                            continuationToken = null;

                            // Check Content-Range header
                            var contentRange = response.Content.Headers.ContentRange;
                            if (contentRange != null)
                            {
                                // Calculate total objects from range if available
                                if (contentRange.To.HasValue && contentRange.Length.HasValue)
                                {
                                    // To is the zero-based last index returned. So items
                                    // 0-9999/25000 gives currentCount 10000 < 25000 and the loop
                                    // continues, while items 20000-24999/25000 gives 25000 and the
                                    // loop stops.
                                    var totalObjects = (int)contentRange.Length.Value;
                                    var currentCount = (int)contentRange.To.Value + 1; // Add 1 because 'To' is 0-based

                                    _logger.LogDebug("Downloaded page {currentPage} with {currentCount} objects out of {totalObjects}", 
                                        currentPage, currentCount, totalObjects);

                                    // Continue if there are more objects to download
                                    hasMoreObjects = currentCount < totalObjects;
                                }
                                else
                                {
                                    // If we don't have Content-Range or can't determine total, assume there are more pages
                                    // and let future requests determine when we're done
                                    hasMoreObjects = true;
                                }
                            }
                            else
                            {
                                // If Content-Range header isn't available, continue while data is returned
                                hasMoreObjects = resultMemStream.Length > 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a stream or range error, fails the call with a generic
                // message. The details go only to the log, with the full exception at Debug level.
                _logger.LogError(ex, "Error in TaxiiFeed->Taxii20Client->DownloadFeedsFilesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());

                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError,
                                                                                            "Unexpected error encountered while downloading STIX 2.0 file(s).");
            }

            // Reached when Content-Range or an empty body ends the loop. Every page gathered is
            // returned in download order.
            _logger.LogTraceIfDebugBuild("Exiting TaxiiFeed->Taxii20Client->DownloadFeedsFilesAsync");
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok,
                                                                                        (ICollection<KeyValuePair<string, MemoryStream>>)downloadedFilesBag);
        }

        /// <summary>
        /// Reads one downloaded STIX 2.0 bundle, maps each object of type indicator to an
        /// Indicator, and pairs each kept indicator with its attributes. Indicators the mapper
        /// classes as NotSupported or Unknown are dropped and counted. The tuple holds the kept
        /// pairs followed by those two counts.
        /// </summary>
        public override async Task<ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>,
                                                                  int, int)>> ParseStixFeedJsonFileAsync(MemoryStream fileMemStream)
        {
            try
            {
                _logger.LogTraceIfDebugBuild("Running TaxiiFeed->Taxii20Client->ParseStixFeedJsonFileAsync");

                var indicatorCacheBag = new List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>();

                // The stream is rewound because a freshly copied download is positioned at its
                // end.
                fileMemStream.Position = 0;
                var feedBundle = await JsonSerializer.DeserializeAsync<Stix20Bundle>(fileMemStream);

                // A bundle that is null or has no objects counts as a success with no indicators
                // and zero skip counts.
                if (feedBundle?.Objects == null || feedBundle?.Objects.Count == 0)
                {
                    return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicatorCacheBag, 
                                                int unsupportedSkipped, int unknownSkipped)>(true, ResponseStatus.Ok, 
                                                                                             (indicatorCacheBag,0,0));
                }

                // Filter for indicator objects only
                var indicatorObjects = feedBundle.Objects
                    .Where(x => x.Type == "indicator")
                    .ToList();

                // Only objects whose type is exactly "indicator" are mapped. Other STIX object
                // types appear only in the total logged here.
                _logger.LogDebug("Found {Count} indicator objects in STIX 2.0 bundle with id: {Id}. from total objects of {TotalCount}", 
                    indicatorObjects.Count, feedBundle.Id, feedBundle.Objects.Count);

                int unsupportedcount = 0, unknowncount = 0;
                // Each object is mapped first and then checked, so the skip counts follow the
                // mapper's classification of the type.
                foreach (var indicatorObject in indicatorObjects)
                {
                    // Convert STIX 2.0 format to the common Indicator format
                    var indicator = await IndicatorMapper<Stix20IndicatorSDO>(indicatorObject);

                    // skip NotSupported indicators
                    if (indicator.Type == IndicatorType.NotSupported)
                    {
                        _logger.LogTraceIfDebugBuild("Skipped NotSupported indicator with value: {Value}", indicator.Value);
                        unsupportedcount++;
                        continue;
                    }

                    // skip Unknown indicators
                    if (indicator.Type == IndicatorType.Unknown)
                    {
                        _logger.LogTraceIfDebugBuild("Skipped Unknown indicator with value: {Value}", indicator.Value);
                        unknowncount++;
                        continue;
                    }

                    // Get attributes
                    var indicatorAttributes = new List<IndicatorAttribute>();
                    // Attributes are read from the raw STIX object, not from the mapped Indicator.
                    indicatorAttributes.AddRange(GetStixIndicatorAttributes(indicatorObject));

                    indicatorCacheBag.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicator, indicatorAttributes));
                    _logger.LogTraceIfDebugBuild("Added indicator with value: {Value}", indicator.Value);
                }

                _logger.LogDebug("Parsed {Count} supported indicators in STIX 2.0 bundle with id: {Id}. Skipped {Unsupported} unsupported and {Unknown} unknown indicators.",
                        indicatorCacheBag.Count, feedBundle.Id, unsupportedcount, unknowncount);

                _logger.LogTraceIfDebugBuild("Exiting TaxiiFeed->Taxii20Client->ParseStixFeedJsonFileAsync");
                return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicatorCacheBag, 
                                            int unsupportedSkipped, int unknownSkipped)>(true, ResponseStatus.Ok, 
                                                                                         (indicatorCacheBag,unsupportedcount,unknowncount));
            }
            catch (Exception ex)
            {
                // Invalid JSON or an exception from the mapper aborts the whole file: indicators
                // already mapped are discarded and a failure is returned.
                _logger.LogError(ex, "Error in TaxiiFeed->Taxii20Client->ParseStixFeedJsonFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());

                return new ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicatorCacheBag, 
                                            int unsupportedSkipped, int unknownSkipped)>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing STIX 2.0 feed bundle file.");
            }
        }
    }
}
