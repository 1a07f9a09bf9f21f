/*
 * Declares the host-level operations on a cluster: setup, adding hosts, starting, stopping,
 * configuring, upgrading, installing and removing software, uninstalling, and resetting SSH trust.
 * Methods take already loaded Cluster and Host objects rather than ids, and each returns a
 * ServiceResponse wrapping ClusterTaskOutputDto. Settings arrive as plain strings, so their format
 * is set between callers and implementations.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public interface IAnsiblePlaybookService
    {
        /// <summary>
        /// ValidateOnly is the second argument here but the fourth in AddNewHostsToCluster, after
        /// targetSoftwareSettings; check the order when calling either.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> SetupNewClusterAsync(NewClusterInputDto input, bool ValidateOnly, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent);
        Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster, AddNewHostsToClusterDto input, string targetSoftwareSettings, bool ValidateOnly, string publicSshKeyContent, string privateSshKeyContent);
        Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings);
        Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster, List<Host> hosts,  ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings);
        /// <summary>
        /// Acts on a single TargetSoftware with an action string, whereas the start and stop
        /// methods take a collection of TargetSoftware.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ManageHostsServicesInstancesAsync(Cluster cluster, List<Host> hosts,  TargetSoftware targetSoftware, string action, string hostSpecificSettings);
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings, string configuredServiceStatus);        
        Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster, List<Host> hosts, string hostsSpecificSettings);
        /// <summary>
        /// Takes both the current and the new TargetSoftware collections, so callers supply the
        /// versions before and after the upgrade.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> currentTargetSoftwaresVersions, ICollection<TargetSoftware> newTargetSoftwaresVersions);
        Task<ServiceResponse<ClusterTaskOutputDto>> InstallTargetSoftwareToHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string targetSoftwareSettings, string hostSpecificSettings);        
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareFromHostsAsync(Cluster cluster, List<Host> hosts,  TargetSoftware targetSoftware, string hostSpecificSettings);
        /// <summary>
        /// Unlike the other methods, takes host FQDN strings and SSH connection values directly
        /// instead of Cluster and Host objects.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(List<string> hostsFQDNs, string sshUserAccount, string sshPassword, string sshAuthKey, int sshPort, string clusterPublicSshKeyContent, string clusterPrivateSshKeyContent);
    }
}
