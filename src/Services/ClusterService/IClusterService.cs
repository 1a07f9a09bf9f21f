/*
 * Cluster management contract keyed by cluster id: listing and reading clusters, deploying,
 * uninstalling and resizing them, acting on hosts, service instances and target software, and
 * changing profiles, names, capabilities and settings. Long-running work returns a ServiceResponse
 * wrapping a ClusterTaskOutputDto, while the other operations return bool or object. Operations
 * that touch hosts mirror IAnsiblePlaybookService but take a cluster id instead of a loaded
 * Cluster.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ClusterService
{
    public interface IClusterService
    {
        /// <summary>
        /// Lists every cluster as output DTOs; no filtering parameter is offered.
        /// </summary>
        Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync();
        /// <summary>
        /// Returns the Cluster entity alongside its output DTO in one tuple.
        /// </summary>
        Task<ServiceResponse<(Cluster cluster, ClusterOutputDto clusterOutputDto)>> GetClusterAsync(long clusterId);
        /// <summary>
        /// Delete takes no input and returns a ClusterOutputDto, while UninstallClusterAsync takes
        /// options and returns task output.
        /// </summary>
        Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId);
        Task<ServiceResponse<ClusterTaskOutputDto>> ValidateNewClusterAsync(NewClusterInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> DeployNewClusterAsync(NewClusterInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input);
        /// <summary>
        /// ValidateOnly selects checking the new hosts without adding them.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(long clusterId, AddNewHostsToClusterDto input, bool ValidateOnly);
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input);
        /// <summary>
        /// Pushes the cluster's managed configuration to the given hosts and restarts the Suricata services. Pass additionalTags (e.g. "delete_repo") to perform an extra configuration step such as deleting a Suricata rules repository's files and downloaded rule content; additionalConfigurationProfilesToInclude adds extra conf groups' profiles to the push.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input, IEnumerable<string>? additionalTags = null, ICollection<ConfigurationProfile>? additionalConfigurationProfilesToInclude = null);
        /// <summary>
        /// Applies a partial update to one service instance's identity and/or runtime selectors without recreating it. Renames the instance (recomputing its derived EVE output filter), and/or replaces its monitored interfaces, sniffing network, runtime mode, or DPDK memory parameters. The instance's config values are unchanged - the push re-renders suricata.yaml/elastic.yaml from them.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsInstances(long clusterId, UpdateHostsInstancesInputDto input);
        /// <summary>
        /// Returns ServiceResponse&lt;object&gt; rather than a ClusterTaskOutputDto, unlike the
        /// broader UpdateHostsInstances above.
        /// </summary>
        Task<ServiceResponse<object>> RenameHostServiceInstanceAsync(long clusterId, RenameHostServiceInstanceInputDto input);
        /// <summary>
        /// Returns only a bool, whereas UpdateHostsInstances can also replace monitored interfaces
        /// and reports task output.
        /// </summary>
        Task<ServiceResponse<bool>> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input);
        /// <summary>
        /// The action string names the service operation; the same input type serves every action,
        /// not only start.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input);
        /// <summary>
        /// Instance-level counterpart, sharing its input type with
        /// DeleteHostsServicesInstancesAsync.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesInstancesActionAsync(long clusterId, string action, HostsServicesInstancesActionInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input);
        /// <summary>
        /// Returns a bool rather than task output.
        /// </summary>
        Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input);
        /// <summary>Accepts the currently-installed target-software version as the cluster's expected version (for upgraded-outside-SOM repositories).</summary>
        Task<ServiceResponse<bool>> AcceptInstalledTargetSoftwareVersionAsync(long clusterId, AcceptInstalledTargetSoftwareVersionRequest input);
        /// <summary>
        /// Upgrade, add and remove each take one input DTO and return task output.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> AddTargetSoftwareAsync(long clusterId, AddTargetSoftwareInputDto input);       
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input);
        /// <summary>
        /// The only synchronous member; it needs no cluster id.
        /// </summary>
        ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto> GetTargetSoftwaresPackagesOptions();
        /// <summary>
        /// Takes no cluster id, unlike the profile-changing methods that follow.
        /// </summary>
        Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync();
        /// <summary>
        /// Cluster-level entry to the trust reset that IAnsiblePlaybookService performs by host
        /// FQDN.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input);
        /// <summary>
        /// Returns a bool, so switching profile here reports no host task output.
        /// </summary>
        Task<ServiceResponse<bool>> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input);
        Task<ServiceResponse<bool>> UpdateClusterNameAsync(long clusterId, UpdateClusterNameRequest input);
        Task<ServiceResponse<bool>> UpgradeConfigurationProfileAsync(long clusterId, UpgradeConfigurationProfileInputDto input);
        /// <summary>
        /// Capability and settings updates both return task output, unlike the name update above.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateClusterCapabilitiesAsync(long clusterId, UpdateClusterCapabilitiesInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateClusterSettingsAsync(long clusterId, UpdateClusterSettingsInputDto input);
        Task<ServiceResponse<List<RulesRegistrationInstanceStatusDto>>> GetRulesRegistrationSnippetAsync(long clusterId);
    }
}
