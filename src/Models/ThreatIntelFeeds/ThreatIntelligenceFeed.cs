/*
 * Base class for threat-intelligence feeds. DownloadFeedContentAsync fetches the feed's Source
 * with one GET through a client chosen by CreateHttpClient, adding the feed's headers and bearer
 * token, and returns the body as a single named MemoryStream. The text and CSV parsers rewind such
 * a stream and pass each line or record to the derived GetIndicatorAsync and
 * GetIndicatorAttributesAsync. They keep only indicators whose type is neither Unknown nor
 * NotSupported. The download and the parsers catch network, status, URL and parsing errors and
 * return them as unsuccessful ServiceResponse values.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using BrameRix.Constants;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;

namespace BrameRix.Models.ThreatIntelFeeds
{
    public abstract class ThreatIntelligenceFeed
    {
        /// <summary>
        /// Protected so derived feeds can reuse it; TaxiiFeed passes it on to its TAXII clients.
        /// </summary>
        protected readonly IHttpClientFactory _httpClientFactory;
        protected readonly ILogger _logger;
        public ThreatIntelligenceFeed(IHttpClientFactory httpClientFactory, ILogger logger, bool supportsPaginatedDownloads = false,
            bool supportsTimestampBasedFiltering = false)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// The registered HTTP client the feed's setting names: the one that accepts any server
        /// certificate when the feed ignores TLS errors, else the default client.
        /// </summary>
        protected HttpClient CreateHttpClient(Feed feed) => _httpClientFactory.CreateClient(feed.IgnoreTlsErrors
            ? BackgroundJobConstants.HttpClientNames.IgnoringTlsErrorsClient : BackgroundJobConstants.HttpClientNames.DefaultClient);

        /// <summary>
        /// Makes one GET to feed.Source and wraps the whole body as a single named file; network
        /// errors, non-200 statuses and URL problems each map to their own failure response.
        /// </summary>
        public virtual async Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedContentAsync(Feed feed,
         bool get100Rows = false,
        long? downloadFromTimestamp = null, int? pageNumber = null, int? limit = null, string collectionPath = null)
        {
            HttpResponseMessage response;
            // The client is disposed when the method returns, and the headers below go on this
            // instance's DefaultRequestHeaders, which serve only this one request.
            using var client = CreateHttpClient(feed);
            var url = feed.Source;
            var headers = feed.Headers;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // TryAddWithoutValidation skips value validation, and its bool result is
                    // ignored, so a header that cannot be added is dropped silently.
                    client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            if (!string.IsNullOrEmpty(feed.JwtToken))
            {
                // Set after the custom headers, so the bearer token replaces any Authorization
                // entry among them.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", feed.JwtToken);
            }

            try
            {
                // GetAsync buffers the whole body before returning, so the copy further down reads
                // from memory.
                response = await client.GetAsync(url);
            }
            catch (AuthenticationException ex)
            {
                // The inner exception's message, when there is one, replaces the outer message in
                // the reported error.
                var errMsg = ex.Message;
                if (ex.InnerException != null)
                    errMsg = ex.InnerException.Message;

                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, "The remote certificate is invalid according to the validation procedure. Error: " + errMsg);
            }
            catch (HttpRequestException ex)
            {
                // Only an inner TimeoutException gets the timeout text; any other
                // HttpRequestException reports its own message.
                if (ex.InnerException is TimeoutException)
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, "Request timeout. The service did not respond in a timely manner, please verify that the source URL is reachable.");
                else
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, ex.Message);
            }

            // Declared after the try because response is only assigned inside it; this disposes
            // the response when the method returns.
            using var ownedResponse = response;
            // Only 200 counts as success; a 204 or 206 response, for example, becomes a
            // BackendError naming the received code.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, string.Format("Invalid status code returned by remote source, received status code {0}, expected 200 (OK)", response.StatusCode));

            var filesList = new List<KeyValuePair<string, MemoryStream>>();

            try
            {
                // An unparsable or relative Source throws here, and the outer catch turns that
                // into a ValidationError.
                var uri = new Uri(url);
                var pathSegments = uri.Segments;
                string fileName;
                if (pathSegments.Length > 0)
                {
                    fileName = pathSegments.LastOrDefault().Trim('/');
                    if (string.IsNullOrEmpty(fileName))
                    {
                        // Steps back one segment when the last one trims to empty; idxLastSeg is
                        // -1 only when Segments holds a single entry.
                        var idxLastSeg = pathSegments.Length - 2;
                        if (idxLastSeg >= 0)
                        {
                            fileName = pathSegments[idxLastSeg].Trim('/');
                            if (string.IsNullOrEmpty(fileName))
                                fileName = pathSegments[idxLastSeg - 1].Trim('/');
                        }
                        else
                        {
                            // manual download bot url may use URI fragment
                            if (!string.IsNullOrEmpty(uri.Fragment))
                            {
                                fileName = uri.Fragment.Trim('/');
                            }
                            else
                            {
                                fileName = "json_file.json";
                            }
                        }
                    }

                    try
                    {
                        await using var strem = await response.Content.ReadAsStreamAsync();
                        var memStream = new MemoryStream();
                        // The copy leaves memStream positioned at its end; the parsers below reset
                        // Position to 0, and GetSHA256Hash uses ToArray, which ignores Position.
                        await strem.CopyToAsync(memStream);
                        filesList.Add(new KeyValuePair<string, MemoryStream>(fileName, memStream));

                    }
                    catch (Exception ex)
                    {
                        // Read or copy failures return here with the file name, before the outer
                        // catch can see them.
                        _logger.LogError(ex, "Unable to download feed file {FileName}.", fileName);
                        return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.BackendError, "Unable to download feed file " + fileName);
                    }

                }
                else
                {
                    // Reached only when Uri.Segments is empty.
                    return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.ValidationError, "Invalid file segments in feed url.");
                }
            }
            catch (Exception)
            {
                // Catches failures in the naming logic above, such as the Uri constructor
                // rejecting Source.
                return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(false, ResponseStatus.ValidationError, "Unable to parse URL and determine the feed file.");
            }

            // On success the list holds exactly one entry.
            return new ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>(true, ResponseStatus.Ok, filesList);
        }

        /// <summary>
        /// Turns downloaded files into indicators plus unsupported and unknown counts; each feed
        /// type supplies its own implementation.
        /// </summary>
        public abstract Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings);
        /// <summary>
        /// Receives a trimmed line from ParseFeedTextFileAsync or a CSV record of type T from
        /// ParseFeedCSVFileAsync; the Type of the returned indicator decides whether the pair is
        /// kept.
        /// </summary>
        public abstract Task<Indicator> GetIndicatorAsync(object indicatorRecrod);
        public abstract Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod);

        /// <summary>
        /// Hashes the whole buffer through ToArray, whatever the stream's Position, and writes each
        /// of the 32 digest bytes as two lowercase hex digits, so byte 10 becomes "0a" and the
        /// result has 64 characters.
        /// </summary>
        public string GetSHA256Hash(MemoryStream input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(input.ToArray());
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Same digest format over the string's UTF-8 bytes, so a non-ASCII character such as "é"
        /// contributes two bytes.
        /// </summary>
        public string GetSHA256Hash(string input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Reads the stream line by line from the start and passes each trimmed line to both hooks,
        /// blank lines included as empty strings. Disposing the StreamReader also disposes
        /// fileMemStream, so the caller cannot reuse the stream afterwards. Any exception, such as
        /// NotSupportedException from a derived hook, ends the whole file with a BackendError and
        /// returns none of its indicators.
        /// </summary>
        public virtual async Task<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>> ParseFeedTextFileAsync<T>(MemoryStream fileMemStream)
        {
            try
            {
                _logger.LogDebug("Running ParseFeedTextFileAsync");

                var indicators = new List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>();

                // Rewinds because the download leaves the stream positioned at its end.
                fileMemStream.Position = 0;

                using (var reader = new StreamReader(fileMemStream))
                {
                    // Peek returns -1 at end of stream, so ReadLineAsync runs only while data
                    // remains and does not return null here.
                    while (reader.Peek() >= 0)
                    {
                        var line = (await reader.ReadLineAsync()).Trim();

                        var indicator = await GetIndicatorAsync(line);
                        // Attributes are computed for every line, including those the type check
                        // below drops.
                        var indicatorAttributes = await GetIndicatorAttributesAsync(line);

                        // Only types other than Unknown and NotSupported are kept; the other two
                        // only produce a debug log entry.
                        if (indicator.Type != IndicatorType.Unknown && indicator.Type != IndicatorType.NotSupported)
                        {
                            indicators.Add(
                                    new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(
                                    indicator, indicatorAttributes));
                            _logger.LogTraceIfDebugBuild("added indicator with value: {IndicatorValue}", indicator.Value);
                        }
                        else if (indicator.Type == IndicatorType.NotSupported)
                        {
                            _logger.LogDebug("Skipping unsupported/invalid indicator: {Value}", indicator.Value);
                        }
                        else if (indicator.Type == IndicatorType.Unknown)
                        {
                            _logger.LogDebug("Skipping unknown indicator: {Value}", indicator.Value);
                        }
                        else
                        {
                            _logger.LogWarning("Unknown Indicator type observed.");
                        }


                    }
                    _logger.LogDebug("Parsed {Count} indicators.", indicators.Count);
                    _logger.LogDebug("Exiting ParseFeedTextFileAsync");
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(true, ResponseStatus.Ok, indicators);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in ParseFeedTextFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing feed text file.");
            }
        }

        /// <summary>
        /// CSV variant: CsvHelper reads with invariant culture, skips blank lines and comment lines
        /// ('#' by default) and maps each row to T. Header problems return BadRequest, while errors
        /// during record mapping reach the outer catch as a BackendError. Like the text parser, it
        /// disposes fileMemStream through the StreamReader.
        /// </summary>
        public virtual async Task<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>> ParseFeedCSVFileAsync<T>(MemoryStream fileMemStream, FeedFormatSettings formatSettings, bool hasHeader)
        {
            try
            {
                _logger.LogDebug("Running ThreatIntelligenceFeed->ParseFeedCSVFileAsync");

                var indicators = new List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>();

                fileMemStream.Position = 0;

                using (var reader = new StreamReader(fileMemStream))
                {
                    var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        AllowComments = true,
                        IgnoreBlankLines = true,
                        HasHeaderRecord = hasHeader
                    };

                    using (var csvReader = new CsvReader(reader, cfg))
                    {

                        if (hasHeader)
                        {
                            try
                            {
                                // Reading the header row up front means errors in it return
                                // BadRequest before any record is read.
                                await csvReader.ReadAsync();
                                csvReader.ReadHeader();
                            }
                            catch (CsvHelper.ParserException ex)
                            {
                                // Only the text that Utils.GetFirstLineAsync returns for the
                                // exception message is appended to the reply.
                                var firstLine = await Utils.GetFirstLineAsync(ex.Message);
                                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest, "Error while parsing CSV file, please make sure that the provided CSV file has a valid CSV header, error: " + firstLine);
                            }
                            catch (BadDataException ex)
                            {
                                var firstLine = await Utils.GetFirstLineAsync(ex.Message);
                                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest, "Error while parsing CSV file, please make sure that the provided CSV is valid, error: " + firstLine);
                            }
                            catch (Exception ex)
                            {
                                var firstLine = await Utils.GetFirstLineAsync(ex.Message);
                                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest, "Error while parsing CSV file, error: " + firstLine);
                            }
                        }

                        // ToList materializes every record before any hook runs, so one malformed
                        // row fails the whole file and returns none of its indicators.
                        var records = csvReader.GetRecords<T>().ToList();

                        foreach (var record in records)
                        {
                            var indicator = await GetIndicatorAsync(record);
                            var indicatorAttributes = await GetIndicatorAttributesAsync(record);

                            if (indicator.Type != IndicatorType.Unknown && indicator.Type != IndicatorType.NotSupported)
                            {
                                indicators.Add(
                                        new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(
                                        indicator, indicatorAttributes));
                                _logger.LogTraceIfDebugBuild("added indicator with value: {Value}", indicator.Value);
                            }
                            else if (indicator.Type == IndicatorType.NotSupported)
                            {
                                _logger.LogDebug("Skipping unsupported/invalid indicator: {Value}", indicator.Value);
                            }
                            else if (indicator.Type == IndicatorType.Unknown)
                            {
                                _logger.LogDebug("Skipping unknown indicator: {Value}", indicator.Value);
                            }
                            else
                            {
                                _logger.LogWarning("Unknown Indicator type observed.");
                            }
                        }

                        _logger.LogDebug("Parsed {Count} indicators.", indicators.Count);
                        _logger.LogDebug("Exiting ParseFeedCSVFileAsync");
                        return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(true, ResponseStatus.Ok, indicators);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in ParseFeedCSVFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing feed csv file.");
            }
        }

        public virtual Task<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>> ParseFeedJsonFileAsync<T>(MemoryStream fileMemStream, FeedFormatSettings formatSettings)
        {
            // Returns a faulted task instead of throwing, so the NotSupportedException surfaces
            // when the caller awaits the result.
            return Task.FromException<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>>(new NotSupportedException());
        }
    }
}
