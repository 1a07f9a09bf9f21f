/*
 * How a feed authenticates: the method and the one secret it needs. SecretCode is sent for
 * SecretCode feeds, Username and Password for basic HTTP authentication, ApiKey for API-key feeds.
 */
namespace BrameRix.Models;

public class FeedAuthData
{
    public FeedAuthType AuthType { get; set; } = FeedAuthType.None;

    public string? SecretCode { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? ApiKey { get; set; }
}
