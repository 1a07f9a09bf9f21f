using CsvHelper;
using CsvHelper.Configuration;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrameRix.Models.ThreatIntelFeeds
{
    /// <summary>
    /// An implementr a threat feed class for a generic text format that is able to parse CSV and JSON formatted feeds.
    /// </summary>
    /// <remarks>
    /// Constructor
    /// </remarks>
    /// <param name="httpClientFactory"> The HTTP client factory service that should be used by the feed.</param>
    /// <param name="logger">The logger used by the feed.</param>
    public class GenericIOCsFeed(IHttpClientFactory httpClientFactory, ILogger logger)
        :ThreatIntelligenceFeed(httpClientFactory, 
                                  logger,
                                  false,
                                  false)
    {

        /// <summary>
        /// Import indicators from the threat feed, and return the imported indicators in a list.
        /// </summary>
        /// <param name="feedFiles">A collection of MemoryStreams, each represents a file (a feed could result in receiving multiple files depending on the feed sourcce, e.g. a TAXII feed)</param>
        /// <param name="formatSettings">An object that contains the feed format settings for this feed.</param>
        /// <returns>A list of parsed feed indicators</returns>
        public override async Task<ServiceResponse<FeedParsingResult>> GetIndicatorsAsync(ICollection<MemoryStream> feedFiles, FeedFormatSettings formatSettings)
        {
            if (feedFiles.Count > 1)
            {
                _logger.LogWarning("Indicators Feed: Got multiple files when expecting only one, only the first file will be used.");
            }

            // parse the feed file
            ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>> result;
            if (formatSettings.Format == FeedFormatSettings.FeedFormat.Text)
            {
                result = await ParseFeedTextFileAsync<GenericIOCsFeed>(feedFiles.First());
            }
            else if (formatSettings.Format == FeedFormatSettings.FeedFormat.GenericCSV)
            {
                var hasHeader = formatSettings.MapIocColumnBy == FeedFormatSettings.IocColumnMappingMethod.ByColumnName;
                result = await ParseFeedCSVFileAsync<GenericIOCsFeed>(feedFiles.First(), formatSettings, hasHeader);
            }
            else if (formatSettings.Format == FeedFormatSettings.FeedFormat.GenericJSON)
            {
                result = await ParseFeedJsonFileAsync<GenericIOCsFeed>(feedFiles.First(), formatSettings);
            }
            else
            {
                _logger.LogError("Unknown Feed Format: {Format}", formatSettings.Format);
                ServiceResponse<FeedParsingResult> faultExit = new(false, ResponseStatus.BadRequest, $"Unknown Feed Format: {formatSettings.Format}");
                return faultExit;
            }

            if(result.Success == false)
            {
                // we got an error when trying to parse the text file
                _logger.LogError("Failed to parse feed text file, error: {Msg}", result.ErrorSummary);
                ServiceResponse<FeedParsingResult> faultExit = new(false, result.StatusCode, result.ErrorSummary);
                return faultExit;
            }

            var parsedIndicators = result.Data!.ToList();
            var unsupportedIndicatorsCount = parsedIndicators.Count(i => i.Key.Type==IndicatorType.NotSupported);
            var unknownIndicatorsCount = parsedIndicators.Count(i => i.Key.Type == IndicatorType.Unknown);
            return new ServiceResponse<FeedParsingResult>(true, ResponseStatus.Ok, new FeedParsingResult { 
                Indicators = parsedIndicators,
                UnsupportedIndicatorsCount = unsupportedIndicatorsCount,
                UnknownIndicatorsCount = unknownIndicatorsCount
            });
        }
        /// <summary>
        /// This function generates an Indicator record using the provided text line from an IP list text file.
        /// </summary>
        /// <param name="indicatorRecrod"> An Indicator line from the threat intel feed file.</param>
        /// <returns>An Indicator object.</returns>
        public override async Task<Indicator> GetIndicatorAsync(object indicatorRecrod)
        {
            string line = (indicatorRecrod as string)!;
            line = line.Trim().ToLower();
            // create indicator object
            Indicator IoCEntity = new Indicator() { Value = line };
            IndicatorType ioCType = await Utils.GuessIndicatorTypeAsync(line);
            IoCEntity.Type = ioCType;
            return IoCEntity;
        }
        /// <summary>
        /// This function generates a list of Indicator attributes using the provided text line from an IP list text file.
        /// This implementation just returns an empty list.
        /// </summary>
        /// <param name="indicatorRecrod"> A record that represents an indicator from a plain text file.</param>
        /// <returns>A list of IndicatorAttribute objects</returns>
        /// <remarks>This function is used to extract custom indicator attribute from a plain text indicator. 
        /// Although a plain text file does not have any metadata fields, we keep this here for consistency between the different types of <seealso cref="Models.ThreatIntelFeed.ThreatIntelligenceFeed"/>.
        /// </remarks>
        public override async Task<ICollection<IndicatorAttribute>> GetIndicatorAttributesAsync(object indicatorRecrod)
        {
            return Array.Empty<IndicatorAttribute>();
        }

        /// <summary>
        /// Parse a csv feed file and return the extracted indicators.
        /// </summary>
        /// <typeparam name="T">The type of the feed, used for logging purposes.</typeparam>
        /// <param name="fileMemStream">The MemoryStream with the data of the feed CSV file.</param>
        /// <returns>A list of the parsed indicators or an error message.</returns>
        public override async Task<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>> ParseFeedCSVFileAsync<T>(MemoryStream fileMemStream, FeedFormatSettings formatSettings, bool hasHeader)
        {
            try
            {

                _logger.LogDebug("Running GenericIOCsFeed->ParseFeedCSVFileAsync");
                List<KeyValuePair<Indicator,ICollection<IndicatorAttribute>>> indicators = [];
                // comment lines must start with a #
                fileMemStream.Position = 0;
                using StreamReader reader = new (fileMemStream);
                // csv configuration
                CsvConfiguration csvFileConfigs = new(CultureInfo.InvariantCulture)
                {
                    AllowComments = true,
                    IgnoreBlankLines = true,
                    HasHeaderRecord = hasHeader
                };
                
                using CsvReader csv = new (reader, csvFileConfigs, false);

                // parse the CSV file
                try
                {
                    if (hasHeader)
                    {
                        await csv.ReadAsync();
                        csv.ReadHeader();
                    }
                }
                catch (ParserException pe)
                {
                    string firstLine = await Utils.GetFirstLineAsync(pe.Message);
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                    $"Error while parsing CSV file, please make sure that the provided CSV file has a valid CSV header, error: {firstLine}");
                }
                catch (BadDataException bde)
                {
                    string firstLine = await Utils.GetFirstLineAsync(bde.Message);
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                    $"Error while parsing CSV file, please make sure that the provided CSV is valid, error: {firstLine}");
                }
                catch (Exception ex)
                {
                    string firstLine = await Utils.GetFirstLineAsync(ex.Message);
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                    $"Error while parsing CSV file, error: {firstLine}");
                }

                // Get indicator records
                List<dynamic> records = [.. csv.GetRecords<dynamic>()];

                // Check that we are able to find the column that contains the indicator the user asked for
                string indcCol;
                int? colIdx = -1;

                if (formatSettings.MapIocColumnBy == FeedFormatSettings.IocColumnMappingMethod.ByColumnName)
                {
                    var headers = csv.HeaderRecord!.ToList();
                    if (!headers.Contains(formatSettings.IocColumnIdentifier))
                    {
                        // we did not find the requested column
                        return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                        $"Could not find the Indicator CSV column: {formatSettings.IocColumnIdentifier}, please make sure that the provided CSV file has a valid CSV header and the provided Indicator column name is correct.");
                    }
                    indcCol = formatSettings.IocColumnIdentifier;
                }
                else if (formatSettings.MapIocColumnBy == FeedFormatSettings.IocColumnMappingMethod.ByColumnIndex)
                {
                    try
                    {
                        colIdx = int.Parse(formatSettings.IocColumnIdentifier!);
                        indcCol = $"Field{colIdx+1}";
                    }
                    catch (Exception)
                    {
                        return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                        $"Invalid Indicator CSV column index was provided: {formatSettings.IocColumnIdentifier}, please provide a numerical index number (start counting index number from 0).");
                    }
                }
                else
                {
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest,
                        $"Unknown MapIocColumnBy value: {formatSettings.MapIocColumnBy}.");
                }

                // record is in the form of dynamic object
                // to access the object fields we can use the property names
                foreach (dynamic record in records)
                {
                    // this following cast is valid during the runtime
                    // see more details here: https://stackoverflow.com/a/15838921/2610921
                    IDictionary<string, object> data = record as IDictionary<string, object>;
                    // get the indicator value using the original column name from the configuration data object
                    if (!data.ContainsKey(indcCol))
                    {
                        string error = $"Could not find the provided Indicator column: {indcCol}.";
                        return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BadRequest, error);
                    }
                    string indicatorValue = (string) data[indcCol];
                    Indicator indicator = await GetIndicatorAsync(indicatorValue);
                    if (indicator.Type != IndicatorType.Unknown && indicator.Type != IndicatorType.NotSupported)
                    {
                        indicators.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicator, await GetIndicatorAttributesAsync(record)));
                        _logger.LogTraceIfDebugBuild("added indicator with value: {Value}", indicatorValue);
                    }
                    else if (indicator.Type == IndicatorType.NotSupported)
                    {
                        _logger.LogDebug("Skipping unsupported/invalid indicator: {Value}", indicatorValue);
                    }
                    else if (indicator.Type == IndicatorType.Unknown)
                    {
                        _logger.LogDebug("Skipping unknown indicator: {Value}", indicatorValue);
                    } else
                    {
                        _logger.LogWarning("Unknown Indicator type observed.");
                    }
                }
                _logger.LogDebug("Parsed {Count} indicators.", indicators.Count);
                _logger.LogDebug("Exiting GenericIOCsFeed->ParseFeedCSVFileAsync");
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(true, ResponseStatus.Ok, indicators);
            }
            catch (CsvHelper.ReaderException re)
            {
                _logger.LogError("CSV Reader Exception in GenericIOCsFeed->ParseFeedCSVFileAsync: {Msg}", re.Message);
                _logger.LogDebug(re.ToString());
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError, "error while parsing feed CSV file, please make sure the CSV file has a valid header (and it is not commented with #) or use CSV Column Index to identify the indicator instead of the Column Name.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GenericIOCsFeed->ParseFeedCSVFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing feed csv file.");
            }
        }

        /// <summary>
        /// Parse a json feed file and return the extracted indicators.
        /// </summary>
        /// <param name="fileMemStream">The MemoryStream with the data of the feed json file.</param>
        /// <returns>A list of the parsed indicators or an error message.</returns>
        public override async Task<ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>> ParseFeedJsonFileAsync<T>(MemoryStream fileMemStream, FeedFormatSettings formatSettings)
        {
            try
            {
                _logger.LogDebug("Running GenericIOCsFeed->ParseFeedJsonFileAsync");
                List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicators = [];
                // just read the entire file into a byte array
                fileMemStream.Position = 0;
                // get the content of the file.
                dynamic? jsonFileObj;
                try
                {
                    string jsonFileTxt = Encoding.UTF8.GetString(fileMemStream.ToArray());
                    jsonFileObj = JsonConvert.DeserializeObject(jsonFileTxt);
                }
                catch (JsonReaderException jre)
                {
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError,
                        "Parsing feed json file failed, please make sure that the feed outputs a valid json document, error: " + jre.Message + ".");
                }

                IEnumerable<JToken> indicatorValues = jsonFileObj.SelectTokens(formatSettings.IocJsonPath!);
                _logger.LogDebug("Found {Count} indicators in the feed.", indicatorValues.Count());
                if(!indicatorValues.Any())
                {
                    return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(
                        false,
                        ResponseStatus.BadRequest,
                        "No indicators found in the feed using the provided JsonPath expresseion.",
                        indicators
                    );
                }

                foreach (var indicatorValue in indicatorValues)
                {
                    Indicator indicator = await GetIndicatorAsync(indicatorValue.ToString());
                    ICollection<IndicatorAttribute> attrs = await GetIndicatorAttributesAsync(indicatorValue);
                    if (indicator.Type != IndicatorType.Unknown && indicator.Type != IndicatorType.NotSupported)
                    {
                        indicators.Add(new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(indicator, attrs));
                        _logger.LogTraceIfDebugBuild("added indicator with value: {Value}", indicatorValue);
                    }
                    else if (indicator.Type == IndicatorType.NotSupported)
                    {
                        _logger.LogDebug("Skipping unsupported/invalid indicator: {Value}", indicatorValue);
                    }
                    else if (indicator.Type == IndicatorType.Unknown)
                    {
                        _logger.LogDebug("Skipping unknown indicator: {Value}", indicatorValue);
                    }
                    else
                    {
                        _logger.LogWarning("Unknown Indicator type observed.");
                    }
                }
                _logger.LogDebug("Parsed {Count} indicators.", indicators.Count);
                _logger.LogDebug("Exiting GenericIOCsFeed->ParseFeedJsonFileAsync");
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(true, ResponseStatus.Ok, indicators);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GenericIOCsFeed->ParseFeedJsonFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing feed json file.");
            }
        }
    }
}
