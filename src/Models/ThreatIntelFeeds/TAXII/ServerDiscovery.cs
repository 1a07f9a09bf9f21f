/*
 * Finds out which TAXII version a server speaks and which API root to use. It asks the TAXII 2.1
 * discovery endpoint ({url}/taxii2/) first and the TAXII 2.0 one ({url}/taxii/) second, and
 * returns the version ("2.1" or "2.0") with the server's default API root, or its first API root
 * when it names no default.
 */
using System.Text.Json;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using Microsoft.Extensions.Logging;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII;

public static class ServerDiscovery
{
    public static async Task<ServiceResponse<(string Version, string ApiRoot)>> DiscoverTaxiiServerAsync(HttpClient httpClient, string url, ILogger logger)
    {
        // Trailing slashes are removed so that "/taxii2/" and "/taxii/" are appended without
        // doubling.
        var serverUrl = url.TrimEnd('/');
        try
        {
            logger.LogDebug("Running TAXII server discovery for URL: {Url}", serverUrl);

            using (var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/taxii2/"))
            {
                // This media type asks for the TAXII 2.1 discovery resource. A server that does
                // not speak 2.1 is expected to answer with a non-success status.
                request.Headers.Add("Accept", "application/taxii+json;version=2.1");
                using var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var discovery = await JsonSerializer.DeserializeAsync<Taxii21ServerDiscoveryOutputDto>(await response.Content.ReadAsStreamAsync());
                    // The server's default API root wins over the list. With no default, the first
                    // listed root is used.
                    var apiRoot = discovery?.Default ?? discovery?.ApiRoots?.FirstOrDefault();
                    // A successful 2.1 answer that names no API root does not end discovery;
                    // control falls through to the 2.0 endpoint.
                    if (!string.IsNullOrEmpty(apiRoot))
                    {
                        logger.LogDebug("TAXII 2.1 server found: {Title}, API root: {ApiRoot}", discovery!.Title, apiRoot);
                        return new ServiceResponse<(string Version, string ApiRoot)>(true, ResponseStatus.Ok, ("2.1", apiRoot));
                    }
                }
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/taxii/"))
            {
                request.Headers.Add("Accept", "application/vnd.oasis.taxii+json; version=2.0");
                using var response = await httpClient.SendAsync(request);
                // The failure message reports only the 2.0 endpoint's status, since the 2.1 result
                // is not kept.
                if (!response.IsSuccessStatusCode)
                {
                    return new ServiceResponse<(string Version, string ApiRoot)>(false, ResponseStatus.BadRequest,
                        $"No TAXII 2.1 or 2.0 discovery endpoint answered at {serverUrl}, last status code: {(int)response.StatusCode} ({response.StatusCode})");
                }
                // The 2.0 answer is read the same way: the default root first, then the first
                // listed root.
                var discovery = await JsonSerializer.DeserializeAsync<Taxii20ServerDiscoveryOutputDto>(await response.Content.ReadAsStreamAsync());
                var apiRoot = discovery?.Default ?? discovery?.ApiRoots?.FirstOrDefault();
                if (string.IsNullOrEmpty(apiRoot))
                {
                    return new ServiceResponse<(string Version, string ApiRoot)>(false, ResponseStatus.BadRequest,
                        $"The TAXII server at {serverUrl} lists no API root.");
                }
                logger.LogDebug("TAXII 2.0 server found: {Title}, API root: {ApiRoot}", discovery!.Title, apiRoot);
                return new ServiceResponse<(string Version, string ApiRoot)>(true, ResponseStatus.Ok, ("2.0", apiRoot));
            }
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "Invalid TAXII discovery response from {Url}", serverUrl);
            return new ServiceResponse<(string Version, string ApiRoot)>(false, ResponseStatus.BadRequest,
                $"The server at {serverUrl} did not return a valid TAXII discovery document.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during TAXII server discovery for {Url}: {Msg}", serverUrl, ex.Message);
            return new ServiceResponse<(string Version, string ApiRoot)>(false, ResponseStatus.BackendError,
                $"Error while requesting TAXII discovery endpoint of {serverUrl}: {ex.Message}");
        }
    }
}
