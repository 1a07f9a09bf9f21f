/*
 * Connects a TAXII server to the feed pipeline. DownloadFeedContentAsync discovers the server
 * behind the feed's Source and stores a version-specific client in _taxiiClient: Taxii21Client
 * when discovery reports "2.1", otherwise Taxii20Client. It then either returns the collection
 * list as a JSON file or downloads one collection. GetCollectionsAsync, DiscoverServerLimitAsync
 * and GetIndicatorsAsync all go through that stored client, so they depend on a prior discovery or
 * on the constructor that injects a client.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Linq;
using CsvHelper.Configuration;
using CsvHelper;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.Json;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21;
using System.Collections.Concurrent;

namespace BrameRix.Models.ThreatIntelFeeds
{
    public class TaxiiFeed : ThreatIntelligenceFeed
    {
        /// <summary>
        /// Null after the two-argument constructor until DownloadFeedContentAsync runs discovery;
        /// each successful discovery replaces it, and a failed discovery leaves the previous value
        /// in place.
        /// </summary>
        private TAXII.TaxiiClient _taxiiClient;

        public TaxiiFeed(IHttpClientFactory httpClientFactory, ILogger logger)
            : base(httpClientFactory, logger, supportsPaginatedDownloads: false, supportsTimestampBasedFiltering: false)
        {
        }

        /// <summary>
        /// Presets the client so GetCollectionsAsync, DiscoverServerLimitAsync and
        /// GetIndicatorsAsync work without discovery; a later DownloadFeedContentAsync call that
        /// discovers still overwrites it.
        /// </summary>
        public TaxiiFeed(TAXII.TaxiiClient taxiiClient, IHttpClientFactory httpClientFactory, ILogger logger)
            : base(httpClientFactory, logger, supportsPaginatedDownloads: false, supportsTimestampBasedFiltering: false)
        {
            _taxiiClient = taxiiClient;
        }

        /// <summary>
        /// Delegates to the stored client; without one it returns a BackendError instead of
        /// throwing.
        /// </summary>
        public async Task<ServiceResponse<ICollection<TAXII.CollectionInfo>>> GetCollectionsAsync()
        {
            if (_taxiiClient == null)
                return new ServiceResponse<ICollection<TAXII.CollectionInfo>>(false, ResponseStatus.BackendError, "TAXII client not initialized. Call DownloadFeedContentAsync first to discover server.");

            return await _taxiiClient.GetCollectionsAsync();
        }

        /// <summary>
        /// Same guard as GetCollectionsAsync; the path, optional start timestamp and requested
        /// limit (10000 unless given) go unchanged to the stored client.
        /// </summary>
        public async Task<ServiceResponse<long>> DiscoverServerLimitAsync(
            string collectionPath,
            long? downloadFromTimestamp = null,
            long requestedLimit = 10000)
        {
            if (_taxiiClient == null)
                return new ServiceResponse<long>(false, ResponseStatus.BackendError, "TAXII client not initialized. Call DownloadFeedContentAsync first to discover server.");

            return await _taxiiClient.DiscoverServerLimitAsync(collectionPath, downloadFromTimestamp, requestedLimit);
        }

        /// <summary>
        /// The get100Rows and collectionPath pair picks the outcome: true with no path returns
        /// collections.json, false with a path downloads that collection, false with no path
        /// discovers and then ends in BadRequest, and true with a path skips discovery and also
        /// ends in BadRequest.
        /// </summary>
        public override async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedContentAsync(
    Feed feed,
    bool get100Rows = false,
    long? downloadFromTimestamp = null,
    int? pageNumber = null,
    int? limit = null,
    string collectionPath = null)
        {
            // Determine if we need to discover the server or fetch collections
            // Scenario 1: CollectionName is null/empty AND get100Rows is true -> Discover server and fetch collections
            // Scenario 2: CollectionName has value -> Discover server and download feed
            // Scenario 3: CollectionName is null/empty AND get100Rows is false -> Discover server (no download)
            bool shouldDiscoverServer = !get100Rows || string.IsNullOrEmpty(collectionPath);

            // Initialize TAXII client - create simple HttpClient for server discovery
            if (shouldDiscoverServer)
            {
                // This HttpClient serves discovery only and is disposed when the block ends; the
                // TAXII clients built below get the factory and create their own.
                using var taxiiClient = CreateHttpClient(feed);
                var taxiiResult = await TAXII.ServerDiscovery.DiscoverTaxiiServerAsync(taxiiClient, feed.Source, _logger);
                // Passes the discovery status and summary through before _taxiiClient is touched.
                if (!taxiiResult.Success)
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(taxiiResult.Success, taxiiResult.StatusCode, taxiiResult.ErrorSummary);

                // Create TAXII client with discovered API root and appropriate version (2.1 or 2.0) and the feed's credentials
                _taxiiClient = taxiiResult.Data.Version == "2.1"
                    ? new Taxii21Client(_httpClientFactory, taxiiResult.Data.ApiRoot, feed.AuthData?.Username, feed.AuthData?.Password, feed.IgnoreTlsErrors, _logger) { ApiRoots = [taxiiResult.Data.ApiRoot] }
                    : new TAXII.v20.Taxii20Client(_httpClientFactory, taxiiResult.Data.ApiRoot, feed.AuthData?.Username, feed.AuthData?.Password, feed.IgnoreTlsErrors, _logger) { ApiRoots = [taxiiResult.Data.ApiRoot] };
            }

            // Get collections
            if (get100Rows && string.IsNullOrEmpty(collectionPath))
            {
                // Finds the client just set above, since this branch only runs after discovery
                // ran.
                var collectionsResult = await GetCollectionsAsync();
                if (!collectionsResult.Success)
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, collectionsResult.StatusCode, collectionsResult.ErrorSummary);
                var collections = collectionsResult.Data;
                // Default System.Text.Json options keep the declared property names as JSON keys,
                // such as "CollectionPath".
                var collectionsJson = JsonSerializer.Serialize(collections);
                // A stream built over a byte array starts at position 0, so callers can read it
                // without rewinding.
                var collectionMem = new MemoryStream(Encoding.UTF8.GetBytes(collectionsJson));
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok, new List<KeyValuePair<string, MemoryStream>>
                {
                    new("collections.json", collectionMem)
                });
            }

            // download feed content based on collection
            if (!get100Rows && !string.IsNullOrEmpty(collectionPath))
            {
                // The feed service counts pages from 1, the clients from 0.
                var res = await _taxiiClient.DownloadFeedsFilesAsync(downloadFromTimestamp, pageNumber - 1, limit, collectionPath);
                // The subtraction above keeps a null pageNumber null and turns service page 3 into
                // client index 2; a failure keeps the client's own status and summary.
                if (!res.Success)
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(res.Success, res.StatusCode, res.ErrorSummary);
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok, res.Data);
            }

            // Reached when get100Rows is true with a collection path, or false without one.
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BadRequest, "Ensure that either a valid TAXII server URL is provided/discoverable or a valid collection name is specified.");
        }


        /// <summary>
        /// Parses every stream concurrently through the stored client, and ConcurrentBag collects
        /// the results because the lambdas add from several threads. A file whose parse fails is
        /// dropped and the call still reports Ok, so empty or wholly failing input gives no
        /// indicators and zero counts. Example: two files reporting 2 and 3 unsupported indicators
        /// give UnsupportedIndicatorsCount 5.
        /// </summary>
        public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
        {
            _logger.LogDebug("Running TaxiiFeed->GetIndicatorsAsync");
            var indicators = new ConcurrentBag<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>();
            var unsupportedIndicators = new ConcurrentBag<int>();
            var unknownIndicators = new ConcurrentBag<int>();
            await Parallel.ForEachAsync(feedFiles, async (file, ct) =>
            {
                var res = await _taxiiClient.ParseStixFeedJsonFileAsync(file);
                if (res.Success)
                {
                    indicators.Add(res.Data.Item1);
                    unsupportedIndicators.Add(res.Data.Item2);
                    unknownIndicators.Add(res.Data.Item3);
                }
            });
            // Flattens the per-file lists; the bag has no defined order, so indicator order across
            // files can differ between runs.
            var indicatorsList = indicators.SelectMany(x => x).ToList();
            _logger.LogDebug("Exiting TaxiiFeed->GetIndicatorsAsync");
            return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, new FeedParsingResult
            {
                Indicators = indicatorsList,
                UnsupportedIndicatorsCount = unsupportedIndicators.Sum(),
                UnknownIndicatorsCount = unknownIndicators.Sum()
            });
        }

        // TAXII feed in STIX format contains proper JSON data, and does not need suplementaty methods to extract and agregate data.
        // All parser logic is implemented in GetIndicatorsAsync
        public override Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
        {
            // ParseFeedTextFileAsync and ParseFeedCSVFileAsync in the base class call this and the
            // next method, so with this class they catch the exception and return a BackendError.
            throw new NotSupportedException();
        }

        public override Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
        {
            throw new NotSupportedException();
        }

    }
}
