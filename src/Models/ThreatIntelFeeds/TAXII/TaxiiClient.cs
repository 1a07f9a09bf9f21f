/*
 * Base client for TAXII 2.x servers. The constructor normalises the server URL, picks a named
 * HttpClient and builds one Basic authentication header that every request reuses.
 * RunTaxiiServerDiscoveryAsync probes the TAXII 2.1 discovery endpoint first and the 2.0 endpoint
 * second. A successful probe stores the server's Title and ApiRoots and sets
 * DiscoverdTaxiiVersion, all of which stay null until discovery has run. Derived classes supply
 * collection listing, limit discovery, downloading and STIX parsing. IndicatorMapper turns a STIX
 * indicator object into an Indicator by trying the IP, domain and file-hash regexes in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;
using System.Net.Http.Headers;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII
{
    public abstract partial class TaxiiClient
    {
        /// <summary>
        /// Built once in the constructor from the credentials given then, so changing Username or
        /// Password afterwards does not change the header sent with requests.
        /// </summary>
        protected readonly AuthenticationHeaderValue authenticationHeaderValue;
        protected readonly ILogger _logger;
        public TaxiiClient(IHttpClientFactory httpClientFactory, string url, string username, string password, bool ignoreTlsErrors, ILogger logger)
        {
            Url = url;
            if (Url.EndsWith('/'))
            {
                Url = Url.TrimEnd('/');
            }

            Username = username;
            Password = password;
            // The lowercased original url is tested, so the scheme check ignores case. Plain http
            // addresses always get "StandardClient" even when ignoreTlsErrors is true.
            if (ignoreTlsErrors && url.ToLower().StartsWith("https://"))
            {
                HttpClient = httpClientFactory.CreateClient("ClientIgnoringTlsErrors");
            }
            else
            {
                HttpClient = httpClientFactory.CreateClient("StandardClient");
            }
            // Basic credentials are "user:password" as ASCII bytes, then Base64. For example, user
            // "a" with password "b" gives "a:b", which encodes to "YTpi".
            var authBytes = System.Text.Encoding.ASCII.GetBytes($"{Username}:{Password}");
            authenticationHeaderValue = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(authBytes));
            _logger = logger;
        }
        protected string Url { get; set; }
        protected string Username { get; set; }
        protected string Password { get; set; }
        protected HttpClient HttpClient { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Stays null until RunTaxiiServerDiscoveryAsync confirms a version, then holds 2.1 or 2.0.
        /// </summary>
        public Version DiscoverdTaxiiVersion { get; set; } = null;
        /// <summary>
        /// Filled from the discovery response of whichever probe parsed successfully. It is null
        /// before discovery, and also when neither probe got far enough to parse a body.
        /// </summary>
        public ICollection<string> ApiRoots { get; set; } = null;

        public async Task<ServiceResponse<bool>> RunTaxiiServerDiscoveryAsync()
        {
            // The 2.1 probe runs first. If Data is not true and the status is not Ok (an
            // authorization failure or an exception), discovery stops here without trying 2.0.
            ServiceResponse<bool> isTaxii21ServerResponse = await IsTaxii21ServerAsync(Url);
            if (isTaxii21ServerResponse.Data)
            {
                DiscoverdTaxiiVersion = new Version("2.1");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            else
            {
                if (isTaxii21ServerResponse.StatusCode != ResponseStatus.Ok)
                {
                    return isTaxii21ServerResponse;
                }
            }
            // This is reached only when the 2.1 probe answered Ok with Data false, which means the
            // server is reachable but not 2.1.
            ServiceResponse<bool> isTaxii20ServerResponse = await IsTaxii20ServerAsync(Url);
            if (isTaxii20ServerResponse.Data)
            {
                DiscoverdTaxiiVersion = new Version("2.0");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            // The 2.0 result is passed through unchanged, so a server that is neither version
            // yields Ok with Data false, while errors keep their own status and message.
            return isTaxii20ServerResponse;
        }
        public abstract Task<ServiceResponse<ICollection<CollectionInfo>>> GetCollectionsAsync();
        public abstract Task<ServiceResponse<long>> DiscoverServerLimitAsync(string collectionPath, long? downloadFromTimestamp = null, long requestedLimit = 10000);
        public abstract Task<ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>>> DownloadFeedsFilesAsync(long? downloadFromTimestamp = null, int? page = null, int? limit = null, string? collectionPath = null);
        /// <summary>
        /// Matches a single comparison such as "[file:hashes.'SHA-256' = '&lt;hex&gt;']". Quotes
        /// around the algorithm are optional, and the value must be 32 to 128 lowercase hex
        /// characters, so uppercase hex does not match.
        /// </summary>
        protected readonly string FileHashePattern = @"^\[\s*(?<object_type>file):(?<property_name>hashes).[']?(?<hash_algorithm>MD5|SHA-1|SHA-256|SHA-512)[']?\s*=\s*'(?<ioc_value>[a-f0-9]{32,128})'\s*\]$";
        /// <summary>
        /// Matches a single comparison such as "[domain-name:value = 'example.com']". Any run of
        /// characters without a quote is captured, and the value's shape is checked later in
        /// IndicatorMapper.
        /// </summary>
        protected readonly string FqdnPattern = @"^\[\s*(?<object_type>domain-name):(?<property_name>value)\s*=\s*'(?<ioc_value>[^']+)'\s*\]$";
        protected readonly string IpPattern = @"^\[\s*(?<object_type>ipv4-addr|ipv6-addr):(?<property_name>value)\s*=\s*'(?<ioc_value>[^']+)'\s*\]$";
        public abstract Task<ServiceResponse<(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>, int, int)>> ParseStixFeedJsonFileAsync(MemoryStream fileMemStream);

        /// <summary>
        /// Has three outcomes. (true, Ok, true) means the server is 2.1. (true, Ok, false) means it
        /// is not 2.1 and the 2.0 probe should run. A false result with BadRequest or BackendError
        /// and a message aborts discovery. Title and ApiRoots are set only on the first outcome.
        /// </summary>
        private async Task<ServiceResponse<bool>> IsTaxii21ServerAsync(string url)
        {
            try
            {
                _logger.LogDebug("Running IsTaxii21ServerAsync with URL: {Url}", url);
                string discoveryEndpointUrl = $"{url}/taxii2/";
                using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, discoveryEndpointUrl))
                {
                    requestMessage.Headers.Authorization = authenticationHeaderValue;
                    requestMessage.Headers.Add("Accept", "application/taxii+json;version=2.1");
                    var response = await HttpClient.SendAsync(requestMessage);
                    // Only 401 and 404 are handled here. Any other failing status falls through to
                    // the Content-Type check, where a mismatched type counts as "not 2.1".
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.LogDebug("Authorization Error while requesting TAXII server discovery endpoint, please make sure that the provided credentials are valid, url: {Url}", discoveryEndpointUrl);
                            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Authorization Error while requesting TAXII server discovery endpoint, please make sure that the provided credentials are valid, url: {discoveryEndpointUrl}");
                        }
                        else if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            _logger.LogDebug("NotFound Error while requesting TAXII server discovery endpoint, the server is not TAXII 2.1, url: {Url}", discoveryEndpointUrl);
                            // A missing discovery endpoint is not an error; Ok with false lets
                            // RunTaxiiServerDiscoveryAsync go on to the 2.0 probe.
                            return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                        }
                    }
                    // HttpHeaders.GetValues throws when the header is absent. That exception lands
                    // in the outer catch as BackendError and ends discovery, rather than being
                    // treated as "not 2.1".
                    var contentType = response.Content.Headers.GetValues("Content-Type")
                            .FirstOrDefault();
                    ICollection<string> formats = new List<string>();
                    if (contentType is not null)
                    {
                        // Splitting on ';' and trimming turns "application/taxii+json;
                        // version=2.1" into ["application/taxii+json", "version=2.1"]. The
                        // comparison with those tokens is exact and case-sensitive.
                        formats = contentType.Split(';')
                                     .Select(s => s.Trim())
                                     .ToList();
                    }
                    // Both the media type and the version token must be present. A response with
                    // another type or version is reported as "not 2.1" with Ok status.
                    if (!(formats.Contains("application/taxii+json") && formats.Contains("version=2.1")))
                    {
                        return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                    }
                    try
                    {
                        using Stream responseStream = await response.Content.ReadAsStreamAsync();
                        // If the body fails to deserialize, or deserializes to null so that
                        // reading Title throws, the inner catch reports "not 2.1" instead of an
                        // error.
                        var discoveryResponse = await JsonSerializer.DeserializeAsync<Taxii21ServerDiscoveryOutputDto>(responseStream);
                        _logger.LogDebug($"TAXII server title: {{Title}}, url: {{Url}}", discoveryResponse.Title, discoveryEndpointUrl);
                        ApiRoots = discoveryResponse.ApiRoots;
                        Title = discoveryResponse.Title;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to deserialize TAXII 2.1 discovery endpoint response, server is not a valid TAXII 2.1 server, url: {Url}, Exception Message: {Msg}", discoveryEndpointUrl, ex.Message);
                        return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                    }
                    _logger.LogDebug("Exiting IsTaxii21ServerAsync Successfully.");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
                }
            }
            catch (Exception ex)
            {
                // Network, TLS and header exceptions end up here. The resulting BackendError makes
                // RunTaxiiServerDiscoveryAsync return at once.
                _logger.LogError(ex, "Error while checking if TAXII sever supports version TAXII 2.1: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Error while requesting URL: {url}/taxii2/, {ex.Message}.");
            }
        }
        /// <summary>
        /// Mirrors the 2.1 probe but uses the /taxii/ path and the application/vnd.oasis.taxii+json
        /// media type. On success it overwrites Title and ApiRoots.
        /// </summary>
        private async Task<ServiceResponse<bool>> IsTaxii20ServerAsync(string url)
        {
            try
            {
                _logger.LogDebug("Running IsTaxii20ServerAsync with URL: {Url}", url);
                string discoveryEndpointUrl = $"{url}/taxii/";
                using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, discoveryEndpointUrl))
                {
                    requestMessage.Headers.Authorization = authenticationHeaderValue;
                    requestMessage.Headers.Add("Accept", "application/vnd.oasis.taxii+json; version=2.0");
                    var response = await HttpClient.SendAsync(requestMessage);
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.LogDebug("Authorization Error while requesting TAXII server discovery endpoint, please make sure that the provided credentials are valid, url: {Url}", discoveryEndpointUrl);
                            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Authorization Error while requesting TAXII server discovery endpoint, please make sure that the provided credentials are valid, url: {discoveryEndpointUrl}");
                        }
                        else if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            _logger.LogDebug("NotFound Error while requesting TAXII server discovery endpoint, the server is not TAXII 2.0, url: {Url}", discoveryEndpointUrl);
                            return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                        }
                    }
                    var contentType = response.Content.Headers.GetValues("Content-Type")
                            .FirstOrDefault();
                    ICollection<string> formats = new List<string>();
                    if (contentType is not null)
                    {
                        // For example, "application/vnd.oasis.taxii+json; version=2.0" yields the
                        // tokens "application/vnd.oasis.taxii+json" and "version=2.0" after
                        // trimming, which satisfies the check below.
                        formats = contentType.Split(';')
                                     .Select(s => s.Trim())
                                     .ToList();
                    }
                    if (!(formats.Contains("application/vnd.oasis.taxii+json") && formats.Contains("version=2.0")))
                    {
                        return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                    }
                    try
                    {
                        using Stream responseStream = await response.Content.ReadAsStreamAsync();
                        var discoveryResponse = await JsonSerializer.DeserializeAsync<Taxii20ServerDiscoveryOutputDto>(responseStream);
                        _logger.LogDebug($"TAXII server title: {{Title}}, url: {{Url}}", discoveryResponse.Title, discoveryEndpointUrl);
                        ApiRoots = discoveryResponse.ApiRoots;
                        Title = discoveryResponse.Title;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to deserialize TAXII 2.0 discovery endpoint response, server is not a valid TAXII 2.0 server, url: {Url}, Exception Message: {Msg}", discoveryEndpointUrl, ex.Message);
                        return new ServiceResponse<bool>(true, ResponseStatus.Ok, false);
                    }
                    _logger.LogDebug("Exiting IsTaxii20ServerAsync Successfully.");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while checking if TAXII sever supports version TAXII 2.0: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Error while requesting URL: {url}/taxii/, {ex.Message}.");
            }
        }
        public System.Version GetDiscoverdTaxiiVersion()
        {
            return this.DiscoverdTaxiiVersion;
        }
        /// <summary>
        /// T chooses which STIX DTO the object is cast to. The result is then used through dynamic,
        /// so both DTO types are read by the same member names: Type, Pattern and Modified. If the
        /// object is not of type T, the cast yields null and member access at runtime throws.
        /// </summary>
        public async Task<Indicator> IndicatorMapper<T>(object? indicatorRecrod)
        {
            dynamic dynamicIndicatorSDO;
            if (typeof(T) == typeof(Stix20IndicatorSDO))
            {
                dynamicIndicatorSDO = indicatorRecrod as Stix20IndicatorSDO;
            }
            else if (typeof(T) == typeof(Stix21IndicatorSDO))
            {
                dynamicIndicatorSDO = indicatorRecrod as Stix21IndicatorSDO;
            } else
            {
                _logger.LogError("Unknown STIX indicator type: {Type}", typeof(T));
                return new Indicator
                {
                    Value = null,
                    Type = IndicatorType.Unknown
                };
            }

            // Non-indicator objects keep their raw pattern and are marked NotSupported, without an
            // UpdatedAt.
            if (dynamicIndicatorSDO.Type != "indicator") 
            {
                return new Indicator
                {
                    Value = dynamicIndicatorSDO.Pattern,
                    Type = IndicatorType.NotSupported
                };          
            }

            // DateTime.Parse uses the current culture and throws on an unparseable string. A null
            // Modified gives DateTime.MinValue.
            DateTime modified = dynamicIndicatorSDO.Modified != null ? DateTime.Parse(dynamicIndicatorSDO.Modified) : DateTime.MinValue;

            // The regexes are tried in the order IP, domain, file hash, and the first match
            // decides the result. For example, a domain-name pattern fails IpPattern on its object
            // type and is handled by FqdnPattern.
            var match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, IpPattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var ipValue = match.Groups["ioc_value"].Value;
                ipValue = ipValue.Trim().ToLower();
                // The regex checks only the pattern's structure. The captured value must also be
                // classified as IP here, otherwise it is kept but marked NotSupported.
                var type = await Utils.GuessIndicatorTypeAsync(ipValue);
                if (type == IndicatorType.IP)
                {
                    return new Indicator
                    {
                        Value = ipValue,
                        Type = IndicatorType.IP,
                        UpdatedAt = modified
                    };
                }

                return new Indicator
                {
                    Value = ipValue,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }

            match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, FqdnPattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var FqdnValue = match.Groups["ioc_value"].Value;
                FqdnValue = FqdnValue.Trim().ToLower();
                // For example, a captured "Example.COM " becomes "example.com" before
                // classification. Anything not classified as FQDN is returned as NotSupported.
                var type = await Utils.GuessIndicatorTypeAsync(FqdnValue);
                if (type == IndicatorType.FQDN)
                {
                    return new Indicator
                    {
                        Value = FqdnValue,
                        Type = IndicatorType.FQDN,
                        UpdatedAt = modified
                    };
                }

                return new Indicator
                {
                    Value = FqdnValue,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }
            match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, FileHashePattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var Hash = match.Groups["ioc_value"].Value;
                Hash = Hash.Trim().ToLower();
                var type = await Utils.GuessIndicatorTypeAsync(Hash);
                // Only a value classified as SHA256 is accepted. Every other result yields
                // NotSupported, even though the regex also admits the MD5, SHA-1 and SHA-512
                // labels.
                if (type == IndicatorType.SHA256)
                {
                    return new Indicator
                    {
                        Value = Hash,
                        Type = IndicatorType.SHA256,
                        UpdatedAt = modified
                    };
                }
                return new Indicator
                {
                    Value = Hash,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }

            // Patterns that none of the three regexes match, such as compound expressions or other
            // object types, are returned as Unknown with the raw pattern as the value.
            return new Indicator
            {
                Value = dynamicIndicatorSDO.Pattern,
                Type = IndicatorType.Unknown,
                UpdatedAt = modified
            };
        }
    }
}
