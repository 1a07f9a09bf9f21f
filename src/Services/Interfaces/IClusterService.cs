/*
 * Cluster operations addressed by cluster id: listing, fetching, deleting, new setup, uninstall,
 * adding and removing hosts, host config and interface changes, service actions, repository type
 * changes and software upgrades, and SSH trust reset. Job-style operations return a
 * ClusterTaskOutputDto, while the interface and repository-type changes return only a bool. Setup
 * and host addition take a ValidateOnly flag.
 */
namespace BrameRix.Services.Interfaces
{
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using BrameRix.Dtos.ClusterDtos;
	using BrameRix.Infrastructure.ResponseHandler;
	using BrameRix.Models;
    using Microsoft.Extensions.Logging.Abstractions;

    public interface IClusterService
	{
		// get cluster
		Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync();

		/// <summary>
		/// Returns the entity together with its DTO, so a caller that must act on the cluster and
		/// also reply with it needs one lookup.
		/// </summary>
		Task<ServiceResponse<(Cluster, ClusterOutputDto)>> GetClusterAsync(long clusterId);

		Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId);

		// cluster setup
		Task<ServiceResponse<ClusterTaskOutputDto>> NewClusterSetupAsync(NewClusterInputDto input, bool ValidateOnly);

		// cluster uninstall
		Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input);

		// add/remove hosts
		Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(long clusterId, AddNewHostsToClusterDto input, bool ValidateOnly);

		Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input);

		// host config
		Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input);

		/// <summary>
		/// The input requires at least one host and applies HasUniqueHosts; the result is only a
		/// success flag.
		/// </summary>
		Task<ServiceResponse<bool>> ChangeHostsMonitoredInterfacesAsync(long clusterId, ChangeHostsMonitoredInterfacesInputDto input);

		// Upgrade and change repository type
		Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input);

		Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input);

		/// <summary>
		/// Unlike the repository-type change just above, this returns task output rather than a
		/// bool.
		/// </summary>
		Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input);

		// Get built in packages options
		Task<ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>> GetTargetSoftwaresPackagesOptionsAsync();

		// Configuration Profiles
		Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync();

		// Reset SSH Trust
		Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input);
	}
}
