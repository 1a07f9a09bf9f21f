/*
 * Exposes the cluster-management HTTP API under api/v1/Clusters and hands every operation to the
 * injected IClusterService, turning each service result into an HTTP response through
 * ToApiResponseResult. Most actions pass their input straight through. The cluster-creation,
 * host-addition and trust-reset endpoints first check the request body themselves and answer 400
 * with an ApiResponse before the service is reached. Authorization is layered: the class-level
 * Clusters.View policy applies to every action, and each action's own policy must also pass.
 * Validation and execution endpoints share DTOs and service methods and are told apart by a stage
 * value or an isValidation flag.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Filters;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ClusterService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers
{
    /// <summary>
    /// [controller] resolves to Clusters, so every route below is relative to api/v1/Clusters.
    /// Because of ApiController, invalid model state gets an automatic 400 before any action body
    /// runs. Complex parameters without a binding attribute, such as the DTOs on removeHosts or
    /// updateHostsConfig, are still bound from the JSON body.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "Clusters.View")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ClustersController : ControllerBase
    {
        /// <summary>
        /// All cluster work is delegated to this service; the controller keeps no state of its own
        /// between requests.
        /// </summary>
        private readonly IClusterService _clusterService;
        /// <summary>
        /// Used only to record requests that the controller's own input checks reject.
        /// </summary>
        private readonly ILogger<ClustersController> _logger;

        public ClustersController(
            IClusterService clusterService,
            ILogger<ClustersController> logger)
        {
            _clusterService = clusterService;
            _logger = logger;
        }

        [HttpGet]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetClustersAsync()
        {
            // The service result is passed through whole, without the per-set trimming that
            // GetClusterAsync applies.
            return (await _clusterService.GetClustersAsync()).ToApiResponseResult();
        }

        [HttpGet("{id}")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetClusterAsync(long id)
        {
            // The service returns a pair in Data, and only Item2, the cluster, is later sent to
            // the client.
            var response = (await _clusterService.GetClusterAsync(id));
            if (response.Success)
            {
                // Clears ConfAttributes on every configuration set of every group so they are left
                // out of the response body. The null-conditional operators skip this pass when the
                // cluster or its group list is null. ToList is needed because ForEach is a List
                // method, not a LINQ operator.
                response.Data.Item2?.ConfGroups?
                    .SelectMany(cg => cg.ConfSets)
                    .ToList()
                    .ForEach(cs => cs.ConfAttributes = null);
            }
            // Projects the pair to its second item, so Item1 never reaches the caller.
            return response.ToApiResponseResult(data => data.Item2);
        }

        [HttpPost("validateNewCluster")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> ValidateNewCluster([FromBody] NewClusterInputDto input)
        {
            // Tags the shared NewClusterInputDto for the validation stage. DeployNewCluster sends
            // the same DTO type tagged Deployment, and the service tells the two calls apart by
            // this value.
            input.DeploymentStage = DeploymentStage.Validation;
            // Credentials rule: the request is refused only when both the password and the private
            // key are null, empty or whitespace. For example, sshPassword set to spaces with a
            // non-empty sshPrivateKey passes, while both blank returns 400.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning($"Bad Request to: validateNewCluster, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, $"Please provide either sshPassword or sshPrivateKey"));
                }
            }

            if (input.TargetSoftwares != null)
            {
                // Names are matched case-insensitively by lowering both sides, so suricata and
                // SURICATA both count. An entry is refused when Version is present and either
                // MajorVersion is 6 or Version starts with "6.". Version 6.0.15 is refused, 7.0.2
                // with MajorVersion 7 passes, and an entry with a null Version is never refused
                // here.
                if (input.TargetSoftwares.Any(ts => ts.Name.ToLower() == "Suricata".ToLower()
                    && ts.Version != null && (ts.MajorVersion == "6" || ts.Version.StartsWith("6."))))
                {
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "Suricata 6.x is no longer supported, please use Suricata 7 or newer."));
                }
            }

            return (await _clusterService.ValidateNewClusterAsync(input)).ToApiResponseResult();
        }

        [HttpPost("deployNewCluster")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeployNewCluster([FromBody] NewClusterInputDto input)
        {
            // Same DTO type as validation, tagged for the Deployment stage. The settings,
            // custom-settings and interface checks below run only on this endpoint.
            input.DeploymentStage = DeploymentStage.Deployment;
            // Same either-password-or-key rule as validation. It runs first, so a request missing
            // both credentials and settings reports only the credentials problem.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogDebug($"Bad Request to: deployNewCluster, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, $"Please provide either sshPassword or sshPrivateKey"));
                }
            }

            // Settings are required for every local deployment, and for existing clusters only
            // when ConfigurationManagement is enabled. An Existing cluster without that capability
            // may omit TargetSoftwareSettings entirely.
            if (input.DeploymentType == DeploymentType.Fresh || (input.DeploymentType == DeploymentType.Existing && input.Capabilities.ConfigurationManagement))
            {
                if (input.TargetSoftwareSettings == null || input.TargetSoftwareSettings.Count == 0)
                {
                    _logger.LogDebug($"Bad Request to: deployNewCluster, targetSoftwareSettings is required.");
                    // StatusCode with Status400BadRequest answers the same 400 as BadRequest.
                    // ClusterTaskOutputDto only sets the generic type of the ApiResponse body.
                    return StatusCode(StatusCodes.Status400BadRequest, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"targetSoftwareSettings is required."));
                }
            }

            // For local deployments every settings entry must carry at least one custom setting.
            // One empty CustomSettings list among several entries rejects the whole request.
            if (input.DeploymentType == DeploymentType.Fresh)
            {
                if (input.TargetSoftwareSettings.Any(s => s.CustomSettings.Count == 0))
                {
                    _logger.LogDebug($"Bad Request to: deployNewCluster, CustomSettings is required");
                    return StatusCode(StatusCodes.Status400BadRequest, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"CustomSettings is required."));
                }
            }

            if (input.DeploymentType == DeploymentType.Fresh)
            {
                // The interface requirement applies only when one of the target software names is
                // Suricata, compared case-insensitively.
                if (input.TargetSoftwares != null && input.TargetSoftwares.Select(ts => ts.Name.ToLower()).Contains("Suricata".ToLower()))
                {
                    // Every host needs at least one service instance, and every instance needs at
                    // least one interface. The clauses put each null test before the matching
                    // Count test. A host with null ServicesInstances makes the first clause true,
                    // and the || stops before any Count is read on that null list.
                    if (input.Hosts.Any(h => h.ServicesInstances == null)
                        || input.Hosts.Any(h => h.ServicesInstances.Count == 0)
                        || input.Hosts.Any(h => h.ServicesInstances.Any(si => si.Interfaces == null))
                        || input.Hosts.Any(h => h.ServicesInstances.Any(si => si.Interfaces.Count == 0))
                        )
                    {
                        _logger.LogDebug($"Bad Request to: deployNewCluster, some hosts dose not have an enabled interface to monitor.");
                        return StatusCode(StatusCodes.Status400BadRequest, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"some hosts dose not have an enabled interface to monitor."));
                    }
                }
            }


            return (await _clusterService.DeployNewClusterAsync(input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/uninstallCluster")]
        [Authorize(Policy = "Clusters.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> UninstallCluster(long clusterId, [FromBody] UninstallClusterInputDto input)
        {
            // The uninstall input is not checked here; whatever rules apply to
            // UninstallClusterInputDto are enforced by model validation or the service.
            return (await _clusterService.UninstallClusterAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/validateNewHosts")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> ValidateNewHosts(long clusterId, [FromBody] AddNewHostsToClusterDto input)
        {
            // Same credentials rule as cluster creation: a non-blank password or a non-blank
            // private key is enough on its own.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning($"Bad Request to: validateNewHosts, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Please provide either sshPassword or sshPrivateKey"));
                }
            }
            // Validation and the real addition share AddNewHostsToClusterAsync. isValidation true
            // is what separates this call from addNewHosts, which sends the same DTO type with
            // false.
            return (await _clusterService.AddNewHostsToClusterAsync(clusterId, input, ValidateOnly: true)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/addNewHosts")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddHostsToCluster(long clusterId, [FromBody] AddNewHostsToClusterDto input)
        {
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning($"Bad Request to: addNewHosts, Please provide either sshPassword or sshPrivateKey.");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, $"Please provide either sshPassword or sshPrivateKey"));
                }
            }


            // Reached only after the credentials check; the service gets isValidation false for
            // the same input shape validateNewHosts accepts.
            return (await _clusterService.AddNewHostsToClusterAsync(clusterId, input, ValidateOnly: false)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/removeHosts")]
        [Authorize(Policy = "Clusters.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> RemoveHostsFromCluster(long clusterId, RemoveHostsFromClusterDto input)
        {
            // No FromBody attribute is needed here, because ApiController infers body binding for
            // this complex parameter.
            return (await _clusterService.RemoveHostsFromClusterAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateHostsConfig")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input)
        {
            // This endpoint always passes null for the service method's last two arguments.
            return (await _clusterService.UpdateHostsConfigAsync(clusterId, input, null, null)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateHostsInstances")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult> UpdateHostsInstancesAsync(long clusterId, UpdateHostsInstancesInputDto input)
        {
            return (await _clusterService.UpdateHostsInstances(clusterId, input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/renameHostServiceInstance")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult> RenameHostServiceInstanceAsync(long clusterId, RenameHostServiceInstanceInputDto input)
        {
            return (await _clusterService.RenameHostServiceInstanceAsync(clusterId, input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/changeHostsInstancesMonitoredInterfaces")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ConfigurationManagement))]
        public async Task<ActionResult> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input)
        {
            return (await _clusterService.ChangeHostsInstancesMonitoredInterfacesAsync(clusterId, input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/startHostsServices")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ServiceControl))]
        public async Task<ActionResult> StartHostsServicesAsync(long clusterId, StartHostsServicesInputDto input)
        {
            // Start and stop share one service method and differ only in the literal action string
            // passed to it. The stop endpoint also takes StartHostsServicesInputDto as its body.
            return (await _clusterService.DoHostsServicesActionAsync(clusterId, "start", input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/stopHostsServices")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ServiceControl))]
        public async Task<ActionResult> StopHostsServicesAsync(long clusterId, StartHostsServicesInputDto input)
        {
            return (await _clusterService.DoHostsServicesActionAsync(clusterId, "stop", input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/startHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ServiceControl))]
        public async Task<ActionResult> StartHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            // The per-instance endpoints pass start, stop or restart to
            // DoHostsServicesInstancesActionAsync, in the same way the whole-service endpoints
            // above pass their action string.
            return (await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "start", input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/stopHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ServiceControl))]
        public async Task<ActionResult> StopHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            return (await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "stop", input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/restartHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ServiceControl))]
        public async Task<ActionResult> RestartHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            return (await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "restart", input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/deleteHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            // Deletion calls its own service method rather than passing an action string to
            // DoHostsServicesInstancesActionAsync.
            return (await _clusterService.DeleteHostsServicesInstancesAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/changeTargetSoftwareRepositoryType")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.PackageManagement))]
        public async Task<ActionResult> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input)
        {
            return (await _clusterService.ChangeTargetSoftwareRepositoryTypeAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/acceptInstalledTargetSoftwareVersion")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        public async Task<ActionResult> AcceptInstalledTargetSoftwareVersionAsync(long clusterId, AcceptInstalledTargetSoftwareVersionRequest input)
        {
            return (await _clusterService.AcceptInstalledTargetSoftwareVersionAsync(clusterId, input)).ToApiResponseResult();

        }
        [HttpPost("{clusterId}/upgradeTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.PackageManagement))]
        public async Task<ActionResult> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input)
        {
            return (await _clusterService.UpgradeTargetSoftwareAsync(clusterId, input)).ToApiResponseResult();
        }
        [HttpPost("{clusterId}/addTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.PackageManagement))]
        public async Task<ActionResult> AddTargetSoftwareAsync(long clusterId, AddTargetSoftwareInputDto input)
        {
            return (await _clusterService.AddTargetSoftwareAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/removeTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.PackageManagement))]
        public async Task<ActionResult> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input)
        {
            return (await _clusterService.RemoveTargetSoftwareAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/resetSSHTrust")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input)
        {
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning($"Bad Request to: validateNewHosts, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Please provide either sshPassword or sshPrivateKey"));
                }
            }
            // The trust reset takes credentials, so it applies the same either-password-or-key
            // rule before the service is called.
            return (await _clusterService.ResetSSHTrustAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpGet("GetTargetSoftwaresPackagesOptions")]
        [Authorize(Policy = "Clusters.View")]
        public ActionResult GetBuiltInTargetSoftwarePackages()
        {
            return _clusterService.GetTargetSoftwaresPackagesOptions().ToApiResponseResult();
        }

        [HttpGet("GetConfigurationProfiles")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetConfigurationProfilesAsync()
        {
            return (await _clusterService.GetConfigurationProfilesAsync()).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/changeConfigurationProfile")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ConfigurationManagement))]
        public async Task<ActionResult> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input)
        {
            return (await _clusterService.ChangeConfigurationProfileAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateClusterName")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateClusterNameAsync(long clusterId, [FromBody] UpdateClusterNameRequest input)
        {
            return (await _clusterService.UpdateClusterNameAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateClusterCapabilities")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateClusterCapabilitiesAsync(long clusterId, [FromBody] UpdateClusterCapabilitiesInputDto input)
        {
            return (await _clusterService.UpdateClusterCapabilitiesAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateClusterSettings")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateClusterSettingsAsync(long clusterId, [FromBody] UpdateClusterSettingsInputDto input)
        {
            return (await _clusterService.UpdateClusterSettingsAsync(clusterId, input)).ToApiResponseResult();
        }

        [HttpGet("{clusterId}/rulesRegistration/snippet")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetRulesRegistrationSnippetAsync(long clusterId)
        {
            // Read-only, so only the Clusters.View policy applies, from both the class and the
            // action attribute.
            return (await _clusterService.GetRulesRegistrationSnippetAsync(clusterId)).ToApiResponseResult();
        }

        [HttpPost("{clusterId}/upgradeConfigurationProfile")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        [RequireClusterCapability(nameof(ClusterCapabilitiesInputDto.ConfigurationManagement))]
        public async Task<ActionResult> UpgradeConfigurationProfileAsync(long clusterId, [FromBody] UpgradeConfigurationProfileInputDto input)
        {
            return (await _clusterService.UpgradeConfigurationProfileAsync(clusterId, input)).ToApiResponseResult();
        }
    }
}
