/*
 * Declares cluster management operations addressed by cluster id: listing, fetching, creating,
 * uninstalling and deleting clusters, and changing hosts, instances, target software,
 * configuration profiles and SSH trust. Long-running host work returns ClusterTaskOutputDto, the
 * same result type as IAnsiblePlaybookService, while simple settings changes return bool. Most
 * methods are asynchronous and take an input DTO alongside the id.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrameRix.Services.ClusterService
{
    public interface IClusterService
    {
        Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync();
        /// <summary>
        /// Returns both the Cluster entity and its ClusterOutputDto as a tuple, so callers get the
        /// stored object and the output shape from one call.
        /// </summary>
        Task<ServiceResponse<(Cluster cluster, ClusterOutputDto clusterDto)>> GetClusterAsync(long clusterId);
        /// <summary>
        /// Returns a ClusterOutputDto, whereas UninstallClusterAsync below returns task output and
        /// also takes an input DTO.
        /// </summary>
        Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId);  
        /// <summary>
        /// Carries a ValidateOnly flag, as does AddNewHostsToClusterAsync; both mirror the flag on
        /// the playbook service setup methods.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> NewClusterSetupAsync(NewClusterInputDto input, bool ValidateOnly);
        Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(long clusterId, AddNewHostsToClusterDto input, bool ValidateOnly);
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsInstances(long clusterId, UpdateHostsInstancesInputDto input);
        Task<ServiceResponse<bool>> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input);
        /// <summary>
        /// The action arrives as a string beside StartHostsServicesInputDto; the interface puts no
        /// limit on its values.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesInstancesActionAsync(long clusterId, string action, HostsServicesInstancesActionInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input);
        Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> AddTargetSoftwareAsync(long clusterId, AddTargetSoftwareInputDto input);
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input);
        /// <summary>
        /// The only synchronous member: it returns its ServiceResponse directly and takes no
        /// cluster id or input.
        /// </summary>
        ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto> GetTargetSoftwaresPackagesOptions();
        Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync();
        Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input);
        Task<ServiceResponse<bool>> UpdateClusterNameAsync(long clusterId, UpdateClusterNameRequest input);
        Task<ServiceResponse<bool>> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input);
        Task<ServiceResponse<bool>> UpgradeConfigurationProfileAsync(long clusterId, UpgradeConfigurationProfileInputDto input);
    }
}
