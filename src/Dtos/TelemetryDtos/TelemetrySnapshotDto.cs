/*
 * The snapshot of deployment details and usage counts posted upstream. The fixed fields are always
 * set. The counters are nullable: they stay null, i.e. not collected, when counter collection is
 * abandoned.
 */
namespace BrameRix.Dtos.TelemetryDtos;

public class TelemetrySnapshotDto
{
    public string Type { get; set; } = null!;
    public int SchemaVersion { get; set; }
    public string InstanceId { get; set; } = null!;
    public string? LicenseId { get; set; }
    public string? AppVersion { get; set; }
    public string? Os { get; set; }
    public bool Container { get; set; }
    public int UptimeDays { get; set; }
    public int InstallAgeDays { get; set; }

    public int? Clusters { get; set; }
    public Dictionary<string, int>? ClustersByDeploymentType { get; set; }
    public Dictionary<string, int>? OnboardedClusterCapabilities { get; set; }
    public int? ManagedHosts { get; set; }
    public int? LogShipperHosts { get; set; }
    public Dictionary<string, Dictionary<string, int>>? DeployedSoftwareVersions { get; set; }
    public Dictionary<string, int>? HostOsMix { get; set; }
    public Dictionary<string, int>? HostPlatformMix { get; set; }
    public List<string>? BuiltInFeedsEnabled { get; set; }
    public Dictionary<string, int>? CustomFeedsByType { get; set; }
    public long? Indicators { get; set; }
    public long? Rules { get; set; }
    public int? RuleSources { get; set; }
    public int? Exports { get; set; }
    public int? Users { get; set; }
    public int? ApiKeys { get; set; }
    public bool? AwsConnectorConfigured { get; set; }
}
