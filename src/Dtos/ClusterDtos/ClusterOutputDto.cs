/*
 * Output shapes for a cluster view. A cluster carries its capability switches, log- and
 * rules-management settings, target softwares with version-check flags, configuration profiles,
 * configuration groups, SSH access details and health state. A separate record reports, per
 * instance, the status of registering rules. Most properties set explicit camelCase JSON names.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

/// <summary>
/// One target software as reported for a cluster. The three version-comparison flags default to
/// false, so they read false unless the producer sets them.
/// </summary>
public class TargetSoftwareOutputDto
{
    public string Name { get; set; } = null!;
    public string MajorVersion { get; set; } = null!;
    public string Version { get; set; } = null!;
    public ICollection<string>? AvailableVersions { get; set; }
    public bool NewVersionAvailable { get; set; } = false;
    public string? LatestAvailableVersion { get; set; }
    public bool AllHostsReportingSameLatestVersion { get; set; } = false;
    public bool AllHostsReportingSameCurrentVersion { get; set; } = false;
    public SoftwareType Type { get; set; }
    public RepositoryType Repository { get; set; }
    public bool NeedsConfigurationProfileUpgrade { get; set; }
}

public class ClusterCapabilitiesOutputDto
{
    [JsonPropertyName("rulesManagement")]
    public bool RulesManagement { get; set; }

    [JsonPropertyName("healthMonitoring")]
    public bool HealthMonitoring { get; set; }

    [JsonPropertyName("logManagement")]
    public bool LogManagement { get; set; }

    [JsonPropertyName("serviceControl")]
    public bool ServiceControl { get; set; }

    [JsonPropertyName("packageManagement")]
    public bool PackageManagement { get; set; }

    [JsonPropertyName("configurationManagement")]
    public bool ConfigurationManagement { get; set; }
}

/// <summary>
/// KeepDays, DiskUtilizationThreshold and RunFrequencyMinutes are plain ints with no range checks
/// here, and an unset value serializes as 0.
/// </summary>
public class LogManagementSettingsOutputDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("keepDays")]
    public int KeepDays { get; set; }

    [JsonPropertyName("diskUtilizationThreshold")]
    public int DiskUtilizationThreshold { get; set; }

    [JsonPropertyName("runFrequencyMinutes")]
    public int RunFrequencyMinutes { get; set; }
}

public class RulesManagementSettingsOutputDto
{
    [JsonPropertyName("autoRegisterRulesInConfig")]
    public bool AutoRegisterRulesInConfig { get; set; }
}

/// <summary>
/// The null-forgiving initializers leave both sub-settings null until the producer assigns them. An
/// unassigned one is written to the JSON as null.
/// </summary>
public class ClusterSettingsOutputDto
{
    [JsonPropertyName("logManagement")]
    public LogManagementSettingsOutputDto LogManagement { get; set; } = null!;

    [JsonPropertyName("rulesManagement")]
    public RulesManagementSettingsOutputDto RulesManagement { get; set; } = null!;
}

public class ClusterOutputDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("deploymentType")]
    public DeploymentType DeploymentType { get; set; }

    [JsonPropertyName("capabilities")]
    public ClusterCapabilitiesOutputDto Capabilities { get; set; } = null!;

    [JsonPropertyName("settings")]
    public ClusterSettingsOutputDto Settings { get; set; } = null!;

    [JsonPropertyName("targetSoftwares")]
    public ICollection<TargetSoftwareOutputDto>? TargetSoftwares { get; set; }

    [JsonPropertyName("configurationProfiles")]
    public ICollection<ConfigurationProfileOutputDto>? ConfigurationProfiles { get; set; }

    // call it ConfGroups to avoid including the same fqdns in Hosts and list them again in ConfGroups
    public ICollection<ConfGroupOutputDto>? ConfGroups { get; set; }

    [JsonPropertyName("sshUserAccount")]
    public string? SSHUserAccount { get; set; }

    /// <summary>
    /// Defaults to the standard SSH port 22 when the producer leaves it unset.
    /// </summary>
    [JsonPropertyName("sshPort")]
    public int SSHPort { get; set; } = 22;

    /// <summary>
    /// Nullable, so a cluster with no computed health state serializes this as null.
    /// </summary>
    [JsonPropertyName("clusterHealthStatus")]
    public ClusterHealthStatus? ClusterHealthStatus { get; set; }

    [JsonPropertyName("clusterHealthProblems")]
    public List<ClusterHealthProblem>? ClusterHealthProblems { get; set; }
}

/// <summary>
/// Status of registering rules for one service instance. It names the host and instance, the
/// configuration file path and the rules directory, and holds the snippet text. HostName and
/// InstanceName start as empty strings rather than null.
/// </summary>
public class RulesRegistrationInstanceStatusDto
{
    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = "";

    [JsonPropertyName("instanceName")]
    public string InstanceName { get; set; } = "";

    [JsonPropertyName("configPath")]
    public string ConfigPath { get; set; }

    [JsonPropertyName("rulesDir")]
    public string RulesDir { get; set; }

    [JsonPropertyName("snippetText")]
    public string SnippetText { get; set; }

    [JsonPropertyName("status")]
    public RulesRegistrationStatus Status { get; set; }
}
