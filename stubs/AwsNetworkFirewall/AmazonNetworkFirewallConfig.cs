// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. Client settings: only the region and the per-request timeout.
namespace Amazon.NetworkFirewall;

public class AmazonNetworkFirewallConfig
{
    public RegionEndpoint? RegionEndpoint { get; set; }

    /// <summary>Accepted and kept; the in-memory client never waits, so it never times out.</summary>
    public TimeSpan? Timeout { get; set; }
}
