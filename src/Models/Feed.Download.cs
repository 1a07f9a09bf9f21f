/*
 * What a feed download sends, worked out from the stored feed: the address to fetch (Url with
 * %secret-code% replaced for secret-code feeds), the extra request headers (an Authorization
 * header for basic HTTP authentication) and the bearer token (the API key for API-key feeds).
 * All three are computed, so none is stored.
 */
using System.Text;

namespace BrameRix.Models;

public partial class Feed
{
    public string? Source => AuthData?.AuthType == FeedAuthType.SecretCode
        ? Url?.Replace("%secret-code%", AuthData.SecretCode)
        : Url;

    public IDictionary<string, string> Headers => AuthData?.AuthType == FeedAuthType.BasicHttpAuth
        ? new Dictionary<string, string>
        {
            ["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{AuthData.Username}:{AuthData.Password}"))
        }
        : new Dictionary<string, string>();

    public string? JwtToken => AuthData?.AuthType == FeedAuthType.ApiKey ? AuthData.ApiKey : null;
}
