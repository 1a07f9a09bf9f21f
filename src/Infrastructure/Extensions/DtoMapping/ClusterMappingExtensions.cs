/*
 * Maps clusters to and from their API objects and derives each cluster's health from its hosts.
 * ToDto copies the cluster's fields and nested collections, then calls ComputeClusterHealth. That
 * method runs four checks over every host of every configuration group: stale or missing
 * heartbeats, services not reported running, pending configuration updates, and disk usage above
 * 80 percent. Host or service failures make the status Error, while the other two make it Warning.
 * A cluster whose ConfGroups is null fails both running checks and so reports Error.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ClusterMappingExtensions
{
    public static ClusterOutputDto ToDto(this Cluster cluster)
    {
        // Settings falls back to a new ClusterSettings when null. Capabilities, TargetSoftwares,
        // profiles and groups stay null when the cluster's values are null, so consumers must tell
        // null apart from empty.
        var dto = new ClusterOutputDto
        {
            Id = cluster.Id,
            Name = cluster.Name,
            Description = cluster.Description,
            DeploymentType = cluster.DeploymentType,
            Capabilities = cluster.Capabilities?.ToDto(),
            Settings = (cluster.Settings ?? new ClusterSettings()).ToDto(),
            TargetSoftwares = cluster.TargetSoftwares?.ToDto(),

            ConfigurationProfiles = cluster.ConfigurationProfiles?
                .Select(cp => new ConfigurationProfileOutputDto
                {
                    Id = cp.Id,
                    Name = cp.Name,
                    Description = cp.Description,
                    TargetSoftware = cp.TargetSoftware,
                    Version = cp.Version
                })
                .ToList(),

            ConfGroups = cluster.ConfGroups?
                .Select(cg => cg.ToDto())
                .ToList()
        };

        // Health is computed on every mapping from the cluster's groups, hosts and heartbeats; if
        // ConfGroups is null the status comes out Error.
        dto.SSHUserAccount = cluster.SSHUserAccount;
        dto.SSHPort = cluster.SSHPort;
        (dto.ClusterHealthStatus, dto.ClusterHealthProblems) = cluster.ComputeClusterHealth();

        return dto;
    }

    /// <summary>
    /// Maps each cluster in input order, and each one runs the full health computation.
    /// </summary>
    public static ICollection<ClusterOutputDto> ToDto(this IEnumerable<Cluster> clusters)
    {
        return [.. clusters.Select(c => c.ToDto())];
    }

    public static Cluster ToEntity(this NewClusterInputDto clusterDto)
    {
        // Settings, profiles and groups are not set here. Capabilities are converted with the
        // deployment type, so the PrimarySecondary override is applied on this path.
        var cluster = new Cluster
        {
            Name = clusterDto.Name,
            Description = clusterDto.Description,
            DeploymentType = clusterDto.DeploymentType,
            Capabilities = clusterDto.DeploymentType == DeploymentType.PrimarySecondary
                ? ToEntity(clusterDto.Capabilities!, DeploymentType.PrimarySecondary)
                : clusterDto.Capabilities?.ToEntity(),
            TargetSoftwares = clusterDto.TargetSoftwares?.ToEntity()
        };
        cluster.SSHUserAccount = clusterDto.SSHUserAccount;
        cluster.SSHPort = clusterDto.SSHPort;
        return cluster;
    }

    public static ClusterCapabilitiesOutputDto ToDto(this ClusterCapabilities capabilities)
    {
        return new ClusterCapabilitiesOutputDto
        {
            HealthMonitoring = capabilities.HealthMonitoring,
            RulesManagement = capabilities.RulesManagement,
            LogManagement = capabilities.LogManagement,
            ServiceControl = capabilities.ServiceControl,
            PackageManagement = capabilities.PackageManagement,
            ConfigurationManagement = capabilities.ConfigurationManagement,
        };
    }

    /// <summary>
    /// With PrimarySecondary every capability is forced on and the input is never read, so it may
    /// be null there. For any other deployment type, or none, the six flags are copied as given.
    /// </summary>
    public static ClusterCapabilities ToEntity(
        this ClusterCapabilitiesInputDto capabilitiesDto,
        DeploymentType? deploymentType = null)
    {
        if (deploymentType == DeploymentType.PrimarySecondary)
        {
            // Internal config management cluster — all capabilities hardcoded
            return new ClusterCapabilities
            {
                RulesManagement = true,
                HealthMonitoring = true,
                ServiceControl = true,
                PackageManagement = true,
                ConfigurationManagement = true,
                LogManagement = true
            };
        }

        return new ClusterCapabilities
        {
            RulesManagement = capabilitiesDto.RulesManagement,
            HealthMonitoring = capabilitiesDto.HealthMonitoring,
            ServiceControl = capabilitiesDto.ServiceControl,
            PackageManagement = capabilitiesDto.PackageManagement,
            ConfigurationManagement = capabilitiesDto.ConfigurationManagement,
            LogManagement = capabilitiesDto.LogManagement
        };
    }

    /// <summary>
    /// Reads LogManagement and RulesManagement without null checks, so both must be set on the
    /// settings passed in.
    /// </summary>
    public static ClusterSettingsOutputDto ToDto(this ClusterSettings settings)
    {
        return new ClusterSettingsOutputDto
        {
            LogManagement = new LogManagementSettingsOutputDto
            {
                Enabled = settings.LogManagement.Enabled,
                KeepDays = settings.LogManagement.KeepDays,
                DiskUtilizationThreshold = settings.LogManagement.DiskUtilizationThreshold,
                RunFrequencyMinutes = settings.LogManagement.RunFrequencyMinutes,
            },
            RulesManagement = new RulesManagementSettingsOutputDto
            {
                AutoRegisterRulesInConfig = settings.RulesManagement.AutoRegisterRulesInConfig
            }
        };
    }

    /// <summary>
    /// Returns false when groups are missing, and true as soon as any host in any group is flagged
    /// for a config update.
    /// </summary>
    public static bool DoHostsNeedConfigUpdate(this Cluster cluster)
    {
        if (cluster?.ConfGroups == null)
            return false;
        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .Any(host => host.NeedsConfigUpdate);
    }

    /// <summary>
    /// Unlike the update check, missing groups count as failure here. With groups present but no
    /// hosts, All returns true. A host passes only with a heartbeat that IsRecent accepts.
    /// </summary>
    public static bool AreAllHostsAreRunning(this Cluster cluster)
    {
        if (cluster?.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .All(host => host.LastHeartBeat != null &&
                         host.LastHeartBeat.IsRecent());
    }

    /// <summary>
    /// A host passes only if its last heartbeat reports every service of the cluster's
    /// TargetSoftwares running, as decided by AllServicesAreRunning; missing groups count as
    /// failure.
    /// </summary>
    public static bool AreAllServicesRunning(this Cluster cluster)
    {
        if (cluster?.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .All(host => host.LastHeartBeat != null &&
                         host.LastHeartBeat.AllServicesAreRunning(cluster.TargetSoftwares));
    }

    public static bool AnyHostDiskUsageWarning(this Cluster cluster)
    {
        if (cluster?.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .Any(host =>
            {
                // A missing heartbeat, metrics or usage string, or one that does not parse, counts
                // as no warning.
                string? diskUsageStr = host.LastHeartBeat?.HostMetrics?.DiskUsage;
                if (string.IsNullOrWhiteSpace(diskUsageStr))
                    return false;

                // Parse "85%"
                if (!float.TryParse(diskUsageStr.Replace("%", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float diskUsage))
                    return false;

                // For "85%" the percent sign is removed, 85 parses, and 85 > 80 gives a warning;
                // exactly "80%" does not.
                return diskUsage > 80;
            });
    }

    /// <summary>
    /// Computes the cluster health status and the list of problems that caused it.
    /// Hosts or services not running make the status Error; any other problem
    /// makes it Warning.
    /// </summary>
    public static (ClusterHealthStatus status, List<ClusterHealthProblem> problems) ComputeClusterHealth(this Cluster cluster)
    {
        // Problems are added in a fixed order (hosts, services, config update, disk), so the list
        // order is stable for callers.
        var problems = new List<ClusterHealthProblem>();

        if (!cluster.AreAllHostsAreRunning())
            problems.Add(ClusterHealthProblem.HostsNotRunning);

        if (!cluster.AreAllServicesRunning())
            problems.Add(ClusterHealthProblem.ServicesNotRunning);

        if (cluster.DoHostsNeedConfigUpdate())
            problems.Add(ClusterHealthProblem.HostsNeedsConfigUpdate);

        if (cluster.AnyHostDiskUsageWarning())
            problems.Add(ClusterHealthProblem.DiskUsageWarning);

        var errorProblems = new HashSet<ClusterHealthProblem>
        {
            ClusterHealthProblem.HostsNotRunning,
            ClusterHealthProblem.ServicesNotRunning
        };

        // Problems [HostsNeedsConfigUpdate, DiskUsageWarning] give Warning. Adding
        // ServicesNotRunning gives Error, and an empty list gives Ok.
        ClusterHealthStatus status =
            problems.Any(p => errorProblems.Contains(p))
                ? ClusterHealthStatus.Error
                : problems.Count > 0
                    ? ClusterHealthStatus.Warning
                    : ClusterHealthStatus.Ok;

        return (status, problems);
    }
}
