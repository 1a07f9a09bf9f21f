/*
 * Service contract that carries out cluster work on hosts through Ansible playbooks: validating
 * and deploying clusters, adding hosts, starting, stopping and upgrading services, pushing
 * configuration and resetting SSH trust. Every method reports through a ServiceResponse wrapping a
 * ClusterTaskOutputDto. Most take a loaded Cluster, its target Host list and settings passed as
 * strings; the host-specific settings string is the JSON that IConfGroupService builds. Cluster
 * creation and SSH-trust reset carry key pair contents or credentials directly, because no Cluster
 * entity is passed to them.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public interface IAnsiblePlaybookService
    { 
        /// <summary>
        /// Takes the same arguments as DeployNewClusterAsync, so one prepared input and key pair
        /// can serve both stages.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ValidateNewClusterAsync(NewClusterInputDto input, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent);
        Task<ServiceResponse<ClusterTaskOutputDto>> DeployNewClusterAsync(NewClusterInputDto input, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent);
        /// <summary>
        /// ValidateOnly chooses between only checking the new hosts and adding them, within one
        /// method rather than a separate pair.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster, AddNewHostsToClusterDto input, string targetSoftwareSettings, bool ValidateOnly, string publicSshKeyContent, string privateSshKeyContent);
        /// <summary>
        /// Start and stop act on several target softwares at once, unlike
        /// ManageHostsServicesInstancesAsync below.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings);
        Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster, List<Host> hosts,ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings);
        /// <summary>
        /// Works on a single target software, with the instance operation named by the free-form
        /// action string.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ManageHostsServicesInstancesAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string action, string hostSpecificSettings);
        /// <summary>
        /// Pushes the cluster's managed configuration to the given hosts and restarts the Suricata services. Pass additionalTags (e.g. "delete_repo") to perform an extra configuration step such as deleting a Suricata rules repository's files and downloaded rule content.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings, IEnumerable<string> additionalTags = null);
        /// <summary>
        /// Records each instance's observed (sensor-ID, process ID[, instance name]) triple into <c>suricata_instance_identity.yaml</c> on every host in the list, so it can be used to disambiguate which service instance produced a row in Suricata's shared eve.json.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> RecordInstanceIdentityMarkersAsync(Cluster cluster, List<Host> hosts, string hostSpecificSettings);
        /// <summary>
        /// Prepares the given hosts for Existing (CM takeover) mode: when <paramref name="performBackup"/> is true, captures the prior setup's config files and downloaded rule content to a dated backup bundle on the control machine (via the pre_backup.yaml playbook); always disables and stops the prior Suricata/Elastic so they cannot double-monitor.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> PrepareForCmTakeoverAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings, bool performBackup = true);
        /// <summary>
        /// Takes only host-specific settings, no target software settings.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster, List<Host> hosts, string hostsSpecificSettings);
        /// <summary>
        /// allowMixedVersions defaults to false and the post-upgrade plan to null, so a plain call
        /// passes only the two version collections.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> currentTargetSoftwaresVersions, ICollection<TargetSoftware> newTargetSoftwaresVersions, Boolean allowMixedVersions = false, PostUpgradeServiceStatePlanDto? postUpgradeServiceStatePlan = null);
        /// <summary>
        /// Install and remove each handle one target software; only install also takes target
        /// software settings.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> InstallTargetSoftwareToHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string targetSoftwareSettings, string hostSpecificSettings);
        Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareFromHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string hostSpecificSettings);
        /// <summary>
        /// Addresses hosts by FQDN with explicit SSH credentials and port, so it needs no loaded
        /// Host entities.
        /// </summary>
        Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(List<string> hostsFQDNs, string sshUserAccount, string sshPassword, string sshAuthKey, int sshPort, string clusterPublicSshKeyContent, string clusterPrivateSshKeyContent, DeploymentType deploymentType, ClusterCapabilities capabilities);
    }
}
