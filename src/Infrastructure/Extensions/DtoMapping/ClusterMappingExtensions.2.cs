/*
 * Converts Cluster entities into output DTOs and new-cluster input DTOs into entities, and derives
 * three cluster-wide status flags from the hosts of every conf group. The single-cluster ToDto
 * fills those flags by calling DoHostsNeedConfigUpdate, AreAllHostsAreRunning and
 * AreAllServicesRunning. It hands each conf group to ConfGroupMappingExtensions.ToDto, which in
 * turn maps that group's hosts and conf sets.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ClusterMappingExtensions
{
    public static ClusterOutputDto ToDto(this Cluster cluster)
    {
        return new ClusterOutputDto
        {
            Id = cluster.Id,
            Name = cluster.Name,
            Description = cluster.Description,
            TargetSoftwares = cluster.TargetSoftwares?.ToDto(),
            ConfigurationProfiles = cluster.ConfigurationProfiles
                ?.Select(cp => new
                    ConfigurationProfileOutputDto
                    {
                        Id = cp.Id,
                        Name = cp.Name,
                        Description = cp.Description,
                        TargetSoftware = cp.TargetSoftware,
                        Version = cp.Version
                    })
                .ToList(),
            ConfGroups = cluster.ConfGroups?.Select(cg => cg.ToDto()).ToList(),
            SSHUserAccount = cluster.SSHUserAccount,
            SSHPort = cluster.SSHPort,
            HostsNeedsConfigUpdate = cluster.DoHostsNeedConfigUpdate(),
            AllHostAreRunning = cluster.AreAllHostsAreRunning(),
            AllServicesAreRunning = cluster.AreAllServicesRunning()
        };
    }

    public static ICollection<ClusterOutputDto> ToDto(this IEnumerable<Cluster> clusters)
    {
        return clusters.Select(c => c.ToDto()).ToList();
    } 

    /// <summary>
    /// Only the name, description, target softwares and SSH settings are copied, so Id, conf groups
    /// and profiles are left unset here.
    /// </summary>
    public static Cluster ToEntity(this NewClusterInputDto clusterDto)
    {
        return new Cluster
        {
            Name = clusterDto.Name,
            Description = clusterDto.Description,
            TargetSoftwares = clusterDto.TargetSoftwares?.ToEntity(),
            SSHUserAccount = clusterDto.SSHUserAccount,
            SSHPort = clusterDto.SSHPort
        };
    }

    /// <summary>
    /// Any is false on an empty sequence, so a cluster whose groups hold no hosts reports no
    /// pending update.
    /// </summary>
    public static bool DoHostsNeedConfigUpdate(this Cluster cluster)
    {
        if (cluster == null || cluster.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .Any(host => host.NeedsConfigUpdate);
    }

    /// <summary>
    /// A null cluster or a null group list gives false, but an empty group list, or groups with no
    /// hosts, gives true because All is true on an empty sequence.
    /// </summary>
    public static bool AreAllHostsAreRunning(this Cluster cluster)
    {
        if (cluster == null || cluster.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .All(host => host.LastHeartBeat != null && host.LastHeartBeat.IsRecent());
    }

    public static bool AreAllServicesRunning(this Cluster cluster)
    {
        if (cluster == null || cluster.ConfGroups == null)
            return false;

        return cluster.ConfGroups
            .SelectMany(cg => cg.Hosts)
            .All(host => host.LastHeartBeat != null && host.LastHeartBeat.AllServicesAreRunning());
    }
}
