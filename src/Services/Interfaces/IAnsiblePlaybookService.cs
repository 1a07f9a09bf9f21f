/*
 * Contract for running jobs against cluster hosts; each method yields a ServiceResponse wrapping a
 * ClusterTaskOutputDto. Setup and host addition receive the SSH key pair as text, while start,
 * stop, config update, uninstall and upgrade act on an existing Cluster entity and a list of its
 * hosts.
 */
namespace BrameRix.Services.Interfaces
{
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using BrameRix.Dtos.ClusterDtos;
	using BrameRix.Infrastructure.ResponseHandler;
	using BrameRix.Models;

	public interface IAnsiblePlaybookService
	{
		Task<ServiceResponse<ClusterTaskOutputDto>> SetupNewClusterAsync(NewClusterInputDto input, bool ValidateOnly, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent);

		/// <summary>
		/// ValidateOnly comes after targetSoftwareSettings here but before it in
		/// SetupNewClusterAsync, so positional calls must follow each order.
		/// </summary>
		Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster, AddNewHostsToClusterDto input, string targetSoftwareSettings, bool ValidateOnly, string publicSshKeyContent, string privateSshKeyContent);

		Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares);

		Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares);

		Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings);

		Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster, List<Host> hosts, string hostsSpecificSettings);

		Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares);

		/// <summary>
		/// Works from host names, credentials and port rather than a Cluster entity; the cluster's
		/// key pair is passed in as text.
		/// </summary>
		Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(List<string> hostsFQDNs, string sshUserAccount, string sshPassword, string sshAuthKey, int sshPort, string clusterPublicSshKeyContent, string clusterPrivateSshKeyContent);
	}
}
