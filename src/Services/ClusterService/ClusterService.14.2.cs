/*
 * Validates requests that act on a cluster's Suricata service instances before any job is built,
 * using the injected database context and logger. A private check loads the cluster's
 * configuration profiles and reports whether its Suricata profile version reaches 3.0. The public
 * validator loads the cluster's conf groups, hosts and their instances, then runs ordered checks
 * on the input: duplicate and matching instance IDs, one instance per software type per host,
 * target software, config path and one port per interface. Each check returns early with the first
 * failure.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.JobDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.RuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.Enums;
using BrameRix.Services.ConfAttributeVersionService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ConfigurationProfileService;
using BrameRix.Services.HostService;
using BrameRix.Services.RuleBundleService;
using BrameRix.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;


namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns true with an Ok status only when the cluster lists Suricata as an IDS target
        /// software and its Suricata profile version parses to 3.0 or higher. Every failure,
        /// including unexpected exceptions, comes back as a response rather than being thrown.
        /// </summary>
        private async Task<ServiceResponse<bool>> ValidateClusterSupportsMultiInstancesAsync(long clusterId)
         {
             try
             {
                 _logger.LogDebug("Running ValidateClusterSupportsMultiInstancesAsync for cluster {ClusterId}", clusterId);

                 // Read-only query, so the loaded entities are not tracked for later saving; only
                 // the configuration profiles are eagerly included.
                 var clusterWithConfigFiles = await _dbcontext.Clusters
                     .Where(c => c.Id == clusterId)
                     .AsNoTracking()
                     .Include(c => c.ConfigurationProfiles)
                     .FirstOrDefaultAsync();
                 
                 if (clusterWithConfigFiles == null)
                 {
                     _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                     return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.", false);
                 }

                 // Check if cluster has Suricata target software
                 var hasSuricata = clusterWithConfigFiles.TargetSoftwares?.Any(ts => 
                     ts.Name.ToLower() == "suricata".ToLower() && ts.Type == SoftwareType.IDS) ?? false;
                 
                 if (!hasSuricata)
                 {
                     _logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) does not have Suricata configured", 
                         clusterWithConfigFiles.Name, clusterId);
                     return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                         $"Cluster {clusterWithConfigFiles.Name} does not have Suricata configured.", false);
                 }

                 // Get the Suricata configuration profile
                 var suricataConfigProfile = clusterWithConfigFiles.ConfigurationProfiles?
                     .FirstOrDefault(cp => cp.TargetSoftware.ToLower() == "suricata".ToLower());

                 if (suricataConfigProfile == null)
                 {
                     _logger.LogWarning("Cluster {ClusterName} (ID: {ClusterId}) has Suricata configured but no Suricata configuration profile found. This may indicate a data integrity issue.", 
                         clusterWithConfigFiles.Name, clusterId);
                     return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                         $"Cluster {clusterWithConfigFiles.Name} has Suricata configured but no Suricata configuration profile found. " +
                         $"This may indicate a data integrity issue, please contact support@vendor.example for assistance.", false);
                 }

                 // Parse the version from the Suricata configuration profile
                 if (!Version.TryParse(suricataConfigProfile.Version, out var suricataVersion))
                 {
                     _logger.LogError("Invalid version format '{Version}' for Suricata configuration profile {ProfileName} in cluster {ClusterName}", 
                         suricataConfigProfile.Version, suricataConfigProfile.Name, clusterWithConfigFiles.Name);
                     return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                         $"Invalid version format '{suricataConfigProfile.Version}' for Suricata configuration profile {suricataConfigProfile.Name}.", false);
                 }

                 const string minVersion = "3.0";
                 var minimumVersion = new Version(minVersion);

                 // Version comparison is numeric per component: "2.9" is below 3.0, "3.0" passes,
                 // and "3.0.1" or "10.0" pass too; "3.0.0" also passes, since a defined build part
                 // ranks above the undefined one in 3.0.
                 if (suricataVersion >= minimumVersion)
                 {
                     _logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) supports multi-instances feature. Suricata configuration profile {ProfileName} version {ProfileVersion} meets minimum requirement v{MinVersion}", 
                         clusterWithConfigFiles.Name, clusterId, suricataConfigProfile.Name, suricataVersion, minimumVersion);
                     return new ServiceResponse<bool>(true, ResponseStatus.Ok, 
                         $"Cluster {clusterWithConfigFiles.Name} supports Suricata multi-instances feature.", true);
                 }
                 else
                 {
                     _logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) does not support multi-instances feature. Suricata configuration profile {ProfileName} version {ProfileVersion} is below minimum requirement v{MinVersion}", 
                         clusterWithConfigFiles.Name, clusterId, suricataConfigProfile.Name, suricataVersion, minimumVersion);
                     return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                         $"Cluster {clusterWithConfigFiles.Name} does not support Suricata multi-instances feature. " +
                         $"Current Suricata configuration profile {suricataConfigProfile.Name} version {suricataVersion} " +
                         $"is below the minimum requirement v{minimumVersion}. " +
                         $"Please upgrade to a Suricata configuration profile version 3.0 or higher to enable multi-instances support.", false);
                 }
             }
             catch (Exception e)
             {
                 // Any exception from the query or parsing is turned into a BackendError response,
                 // so callers never see an exception from this method.
                 _logger.LogError(e, "Error in ValidateClusterSupportsMultiInstancesAsync for cluster {ClusterId}: {Message}", clusterId, e.Message);
                 _logger.LogDebug(e.ToString());
                 return new ServiceResponse<bool>(false, ResponseStatus.BackendError, 
                     $"Unexpected error during cluster multi-instances support validation: {e.Message}", false);
             }
         }

        /// <summary>
        /// Takes the full intended instance layout for every host in the cluster and returns an Ok
        /// response with no payload when all checks pass, or the first failed check's status and
        /// message. The action argument is not read by the checks. The cluster is loaded with
        /// tracking, down through conf groups and hosts to each host's service instances.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ValidateHostsServicesInstancesActionAsync (
            long clusterId,
            string action,
            HostsServicesInstancesActionInputDto input)
        {
            _logger.LogDebug("Running ValidateAddHostsServicesInstancesAsync");

            Cluster? cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            
            if (cluster == null)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.NotFound, "Cluster not found.");
            }

            // Step 1: Check instance IDs provided in hosts belong to the cluster and that no multiple instances 
            // are provided and no instance is missing
            
            List<Host> hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            List<HostServiceInstance> instances = hosts.SelectMany(h => h.ServicesInstances).ToList();
            
            // Flattens every instance ID from every input host into one list so duplicates across
            // hosts are also caught.
            List<long> inputInstanceIds = input.Hosts.SelectMany(i => i.ServicesInstances.Select(i => i.Id)).ToList();
            
            // Duplicate IDs shrink the distinct count: for inputs 5, 5 and 7 the count is 3 but
            // distinct is 2, so the request is rejected.
            if (inputInstanceIds.Count != inputInstanceIds.Distinct().Count())
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest, "Some instances are represented multiple times.");
            }

            // Equal counts alone do not prove the same set; together with the distinctness check
            // above and the membership check in step 3, they mean the input IDs match the
            // cluster's instances exactly.
            if (inputInstanceIds.Count != instances.Count)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest, "Some instances are either missing or from another cluster.");
            }

            // Step 2: Check all input instances belong to the same target software (either IDS or IPS and is of same name)
            // as what hosts already have in cluster
            // And that no software type has more than 1 instances in same host
            
            HostServiceInstance? firstInstance = instances.FirstOrDefault();
            // Reached with an empty cluster when the input also lists no instances, since both
            // counts are then zero.
            if (firstInstance == null)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.NotFound, "No instances found in the cluster.");
            }

            // Only the first database instance's software type and name are compared against the
            // cluster's target softwares below; per-instance software is checked in step 4.
            SoftwareType firstInstanceSoftwareType = firstInstance.TargetSoftwareType;
            string firstInstanceSoftwareName = firstInstance.TargetSoftwareName;

            foreach (HostInputDto host in input.Hosts)
            {
                var instanceTypeGroups = host.ServicesInstances?.GroupBy(si => si.TargetSoftwareType) ?? Enumerable.Empty<IGrouping<SoftwareType, HostServiceInstanceInputDto>>();

                // Grouping is by software type only, so a host listing two IDS instances is
                // rejected even if their software names differ.
                if (instanceTypeGroups.Any(tg => tg.Count() > 1))
                {
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        ResponseStatus.BadRequest,
                        "In host with FQDN: " + host.FQDN +
                        ", Only (exactly) one instance is allowed per target software."
                    );
                }
            }

            // Name comparison is case-insensitive by lowering both sides, while the software type
            // must match exactly.
            bool clusterHasThisSoftware = cluster.TargetSoftwares.Any(
            ts => ts.Type == firstInstanceSoftwareType && ts.Name.ToLower() == firstInstanceSoftwareName.ToLower());
            

            if (!clusterHasThisSoftware)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest, "Cluster does not have this target software.");
            }

            // Step 3: Fail if input instances belong to another cluster than the specified one
            bool anyMissingInstances = hosts.Any(h =>
            {
                // Rejects when any instance already stored for the cluster's hosts is absent from
                // the input IDs.
                return h.ServicesInstances.Any(si => !inputInstanceIds.Contains(si.Id));
            });

            if (anyMissingInstances)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest, "Some instances are either missing or from another cluster.");
            }

            // Step 4: Check that for each instance the adequate InstancePath exists in the host
            foreach (HostInputDto h in input.Hosts)
            {
                foreach (HostServiceInstanceInputDto si in h.ServicesInstances.ToList())
                {
                    // IDs not found among the cluster's instances are skipped here rather than
                    // rejected.
                    bool instanceExistsInDb = instances.Any(i => i.Id == si.Id);
                    if (!instanceExistsInDb)
                    {
                        continue;
                    }
                    
                    // Cannot throw, because the Any check above confirmed a matching ID.
                    HostServiceInstance instOfTargetSoftware = instances.First(i => i.Id == si.Id);
                    // Switching on the lowered name and the type together means only Suricata as
                    // an IDS is accepted; any other pair, including Suricata as IPS, falls to the
                    // default rejection.
                    switch (instOfTargetSoftware.TargetSoftwareName.ToLower(), instOfTargetSoftware.TargetSoftwareType)
                    {
                        case ("suricata", SoftwareType.IDS):
                            // The input path must equal the concatenated default config path and
                            // file name exactly, with case-sensitive string equality.
                            if (si.InstancePath != SuricataDefaultValues.ConfigPath + SuricataDefaultValues.ConfigFileName)
                            {
                                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest, "In instance with Id: " + instOfTargetSoftware.Id + ". " +
                                                              "For Suricata installed by .tar.gz, only " +
                                                              "/opt/suricata/etc/suricata/suricata.yaml path is supported.");
                            }
                            break;
                        default:
                            return new ServiceResponse<ClusterTaskOutputDto>(
                                ResponseStatus.BadRequest, "In instance with Id: " + instOfTargetSoftware.Id + ". " +
                                                          "Target software is not supported.");
                    }
                }
            }

            // Groups each host's interfaces by name and counts distinct ports per name: eth0
            // listed twice with port 1 passes, but eth0 with ports 1 and 2 fails. Groups are
            // formed per host, so the same interface name on different hosts is judged separately.
            bool isSinglePort = input.Hosts.SelectMany(h => h.Interfaces.GroupBy(i => i.Interface)
                .Select(g => g.Select(i => i.Port).Distinct().ToList()).ToList()).All(ports => ports.Count <= 1);
            if (!isSinglePort)
            {
                return new ServiceResponse<ClusterTaskOutputDto>(
                    ResponseStatus.BadRequest,
                    $"Each interface should be set into 1 port only, for multiple ports please" +
                    $" split each interface set and expand them into multiple job items."
                );
            }

            // Success carries no output data; it only signals that every check above passed.
            return new ServiceResponse<ClusterTaskOutputDto>(
                ResponseStatus.Ok, $"The request seems completely valid.");
        }
    }
}
