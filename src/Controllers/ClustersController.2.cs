/*
 * Exposes cluster management over HTTP, with every action forwarding to the injected
 * IClusterService and turning the ServiceResponse it returns into an ActionResult through
 * ToApiResponseResult. Beyond its two injected dependencies, the controller keeps no state between
 * requests. Before calling the service, the endpoints that take SSH credentials reject input that
 * has neither a password nor a private key. The deploy endpoint also checks its software settings
 * and monitored interfaces. Each validate/deploy pair, for new clusters and for new hosts, shares
 * one service method and differs only in the boolean passed to it.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Filters;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.ClusterService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrameRix.Controllers
{
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, giving the base
    /// path api/v1/Clusters. The class-level Clusters.View policy applies to every action, and an
    /// action's own Authorize policy is added to it, so deployNewCluster needs both Clusters.View
    /// and Clusters.Create. Under ApiController, a request whose model validation fails, or whose
    /// route id does not bind to a long, is answered with 400 before the action body runs.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Authorize(Policy = "Clusters.View")]
    public class ClustersController : ControllerBase
    {
        /// <summary>
        /// The single service that carries out all cluster work; each action calls exactly one of
        /// its methods.
        /// </summary>
        private readonly IClusterService _clusterService;
        /// <summary>
        /// Used only to log rejections decided in this controller before the service is reached.
        /// </summary>
        private readonly ILogger<ClustersController> _logger;

        /// <summary>
        /// Both dependencies come from dependency injection and are stored as given.
        /// </summary>
        public ClustersController(IClusterService clusterService, ILogger<ClustersController> logger)
        {
            _clusterService = clusterService;
            _logger = logger;
        }

        #region Cluster

        [HttpGet]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetClustersAsync()
        {
            // Returns the list exactly as the service built it; unlike the single-cluster
            // endpoint, nothing is stripped here.
            ServiceResponse<List<ClusterOutputDto>> serviceResponse = await _clusterService.GetClustersAsync();
            return serviceResponse.ToApiResponseResult();
        }

        [HttpGet("{id}")]
        [Authorize(Policy = "Clusters.View")]

        public async Task<ActionResult> GetClusterAsync(long id)
        {

            // The service hands back both the Cluster model and its output DTO, and only the DTO
            // is meant for the caller.
            ServiceResponse<(Models.Cluster, ClusterOutputDto)> serviceResponse = await _clusterService.GetClusterAsync(id);
            //remove confAttributes from the confSets of the confGroups
            if (serviceResponse.Success)
            {
                // Flattens the ConfSets of all ConfGroups and sets ConfAttributes to null on each,
                // so the reply keeps the group and set structure without attribute detail. The
                // chain stops without error when the DTO or its ConfGroups is null. ToList is
                // needed because ForEach is defined on List, not on IEnumerable. Example: two
                // groups holding three and two sets give five sets cleared.
                serviceResponse.Data.Item2?.ConfGroups?.SelectMany(cg => cg.ConfSets)?.ToList()?.ForEach(cs => cs.ConfAttributes = null);
            }
            // The selector picks Item2 as the data, so the Cluster model in Item1 is not what
            // ToApiResponseResult receives as payload.
            return serviceResponse.ToApiResponseResult(data => data.Item2);
        }

        [HttpPost("validateNewCluster")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> ValidateNewCluster([FromBody] NewClusterInputDto input)
        {
            // Credentials rule: the request passes if either SSHPassword or SSHPrivateKey has
            // non-whitespace text, and it is rejected only when both are null, empty or
            // whitespace. Because the reads are null-conditional, a null input also lands here, so
            // after this block input is known to be non-null.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning("Bad Request to: validateNewCluster, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "Please provide either sshPassword or sshPrivateKey"));
                }
            }
            //return BadRequest if suricata 6
            if (input.TargetSoftwares.Any(ts => ts.Name.ToLower() == "Suricata".ToLower() && (ts.MajorVersion == "6" || ts.Version.StartsWith( "6."))))
            {
                // Reached when any target software is named Suricata, compared case-insensitively
                // by lowering both sides, and either its MajorVersion is exactly "6" or its
                // Version starts with "6.". Example: Version "6.0.13" is rejected, while "7.0.2"
                // and "60.1" pass because neither begins with "6.".
                return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "Suricata 6.x is no longer supported, please use Suricata 7 or newer."));

            }
            // The second argument is true here and false in DeployNewCluster; that flag is the
            // only difference in how the two endpoints call the shared setup method.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.NewClusterSetupAsync(input, true);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("deployNewCluster")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeployNewCluster([FromBody] NewClusterInputDto input)
        {
            // Same credential rule as ValidateNewCluster; a null input fails here as well, which
            // is what lets the later checks dereference input without null tests.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning("Bad Request to: deployNewCluster, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "Please provide either sshPassword or sshPrivateKey"));
                }
            }
            //targetSoftwareSettings is required
            if (input.TargetSoftwareSettings == null || input.TargetSoftwareSettings.Count == 0)
            {
                // Rejects both a null and an empty list; the null test comes first, so Count is
                // never read on null.
                _logger.LogWarning("Bad Request to: deployNewCluster, targetSoftwareSettings is required.");
                return StatusCode(400, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "targetSoftwareSettings is required."));
            }
            //customSettings is required in every setting
            if (input.TargetSoftwareSettings.Any(s => s.CustomSettings.Count == 0))
            {
                // Any single setting with an empty CustomSettings list fails the whole request,
                // even if the others are filled. Example: two settings holding 3 and 0 custom
                // settings give 400.
                _logger.LogWarning("Bad Request to: deployNewCluster, CustomSettings is required");
                return StatusCode(400, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "CustomSettings is required."));
            }
            //verify suricata has interface to monitor
            if (input.TargetSoftwares.Select(ts => ts.Name.ToLower()).Contains("Suricata".ToLower()))
            {
                // Applies only when some target software is named Suricata in any casing, and it
                // then checks every host in the request. Each host needs a non-null, non-empty
                // ServicesInstances list, and each instance needs a non-null, non-empty Interfaces
                // list. The null tests come before the Count tests so that the short-circuiting ||
                // never reads Count on null. Example: one host whose single instance has an empty
                // Interfaces list rejects the request.
                if (input.Hosts.Any(h => h.ServicesInstances == null) ||
                    input.Hosts.Any(h => h.ServicesInstances.Count == 0) ||
                    input.Hosts.Any(h => h.ServicesInstances.Any(si => si.Interfaces == null)) ||
                    input.Hosts.Any(h => h.ServicesInstances.Any(si => si.Interfaces.Count == 0)))
                {
                    // This rejection is logged at Debug level, while the other rejections in this
                    // controller log at Warning.
                    _logger.LogDebug("Bad Request to: deployNewCluster, some hosts dose not have an enabled interface to monitor.");
                    return StatusCode(400, new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "some hosts dose not have an enabled interface to monitor."));
                }
            }

            // Reached only after every check above passes; false here versus true in
            // ValidateNewCluster.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.NewClusterSetupAsync(input, false);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/uninstallCluster")]
        [Authorize(Policy = "Clusters.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> UninstallCluster(long clusterId, [FromBody] UninstallClusterInputDto input)
        {
            // No local checks: the cluster id and the uninstall input go straight to the service.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.UninstallClusterAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/validateNewHosts")]
        [Authorize(Policy = "Clusters.Create")]
        [PreventInDemoMode]
        public async Task<ActionResult> ValidateNewHosts(long clusterId, [FromBody] AddNewHostsToClusterDto input)
        {
            // Same credential rule as the new-cluster endpoints, applied to the hosts being added.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning("Bad Request to: validateNewHosts, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Please provide either sshPassword or sshPrivateKey"));
                }
            }

            // Shares AddNewHostsToClusterAsync with addNewHosts; the flag is true here and false
            // there.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.AddNewHostsToClusterAsync(clusterId, input, true);
            return serviceResponse.ToApiResponseResult();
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
                    _logger.LogWarning("Bad Request to: addNewHosts, Please provide either sshPassword or sshPrivateKey.");
                    return BadRequest(new ApiResponse<string>(false, ResponseStatus.BadRequest, "Please provide either sshPassword or sshPrivateKey"));
                }
            }

            // Called with false, the counterpart of the true passed by ValidateNewHosts.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.AddNewHostsToClusterAsync(clusterId, input, false);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/removeHosts")]
        [Authorize(Policy = "Clusters.Delete")]
        [PreventInDemoMode]
        public async Task<ActionResult> RemoveHostsFromCluster(long clusterId, RemoveHostsFromClusterDto input)
        {
            // The input has no FromBody attribute, but ApiController infers body binding for
            // complex parameter types, so it is read from the JSON body like the explicitly marked
            // ones.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.RemoveHostsFromClusterAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateHostsConfig")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input)
        {
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.UpdateHostsConfigAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/updateHostsInstances")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult> UpdateHostsInstancesAsync(long clusterId, UpdateHostsInstancesInputDto input)
        {
            // The cluster id from the route and the body input are passed unchanged; any checks on
            // the instances happen in the service.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.UpdateHostsInstances(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }
        [HttpPost("{clusterId}/changeHostsInstancesMonitoredInterfaces")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input)
        {
            // The service result here is a plain bool rather than a ClusterTaskOutputDto.
            ServiceResponse<bool> serviceResponse = await _clusterService.ChangeHostsInstancesMonitoredInterfacesAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/startHostsServices")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> StartHostsServicesAsync(long clusterId, StartHostsServicesInputDto input)
        {
            // The action verb travels as a string; start and stop share one service method and one
            // input type, StartHostsServicesInputDto.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DoHostsServicesActionAsync(clusterId, "start", input);
            return serviceResponse.ToApiResponseResult();
        }
        [HttpPost("{clusterId}/stopHostsServices")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> StopHostsServicesAsync(long clusterId, StartHostsServicesInputDto input)
        {
            // Identical to StartHostsServicesAsync except for the "stop" verb.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DoHostsServicesActionAsync(clusterId, "stop", input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/startHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> StartHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            // Start, stop and restart of service instances all go through
            // DoHostsServicesInstancesActionAsync, with the verb string as the only difference.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "start", input);
            return serviceResponse.ToApiResponseResult();

        }
        [HttpPost("{clusterId}/stopHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> StopHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "stop", input);
            return serviceResponse.ToApiResponseResult();

        }
        [HttpPost("{clusterId}/restartHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> RestartHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DoHostsServicesInstancesActionAsync(clusterId, "restart", input);
            return serviceResponse.ToApiResponseResult();

        }
        [HttpPost("{clusterId}/deleteHostsServicesInstances")]
        [Authorize(Policy = "Clusters.Services")]
        [PreventInDemoMode]
        public async Task<ActionResult> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            // Deletion uses its own service method rather than the verb-based one, though it takes
            // the same input type as start, stop and restart.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.DeleteHostsServicesInstancesAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();

        }

        [HttpPost("{clusterId}/changeTargetSoftwareRepositoryType")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        public async Task<ActionResult> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input)
        {
            // Returns a bool result, like the other configuration-change endpoints that do not
            // produce a ClusterTaskOutputDto.
            ServiceResponse<bool> serviceResponse = await _clusterService.ChangeTargetSoftwareRepositoryTypeAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/upgradeTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input)
        {
            // Forwards as-is; the ClusterTaskOutputDto returned describes the task the service
            // reports for the upgrade.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.UpgradeTargetSoftwareAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/addTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        public async Task<ActionResult> AddTargetSoftwareAsync(long clusterId, AddTargetSoftwareInputDto input)
        {
            // Forwards as-is; any check on the software being added is left to the service.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.AddTargetSoftwareAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/removeTargetSoftware")]
        [Authorize(Policy = "Clusters.UpdateSoftware")]
        [PreventInDemoMode]
        public async Task<ActionResult> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input)
        {
            // Forwards as-is under the same Clusters.UpdateSoftware policy as the add and upgrade
            // endpoints.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.RemoveTargetSoftwareAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }



        /// <summary>
        /// Resets the SSH trust between the manager and the hosts of the cluster.
        /// </summary>
        /// <param name="clusterId">The ID of the cluster to update.</param>
        /// <param name="input">Input must contain either an SSH password or an SSH private key (String).</param>
        /// <returns>success or an error message</returns>
        [HttpPost("{clusterId}/resetSSHTrust")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input)
        {
            // Same credential rule as the other SSH endpoints; a null input is caught here too,
            // since both null-conditional reads then yield null.
            if (string.IsNullOrWhiteSpace(input?.SSHPassword))
            {
                if (string.IsNullOrWhiteSpace(input?.SSHPrivateKey))
                {
                    _logger.LogWarning("Bad Request to: validateNewHosts, Please provide either sshPassword or sshPrivateKey");
                    return BadRequest(new ApiResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Please provide either sshPassword or sshPrivateKey"));
                }
            }
            // Only reached with at least one usable credential in input.
            ServiceResponse<ClusterTaskOutputDto> serviceResponse = await _clusterService.ResetSSHTrustAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        [HttpGet("GetTargetSoftwaresPackagesOptions")]
        [Authorize(Policy = "Clusters.View")]
        public ActionResult GetBuiltInTargetSoftwarePackages()
        {
            // The only synchronous action: the service returns its response directly, with nothing
            // awaited. The URL segment comes from the route template,
            // GetTargetSoftwaresPackagesOptions, not from the method name.
            ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto> serviceResponse = _clusterService.GetTargetSoftwaresPackagesOptions();
            return serviceResponse.ToApiResponseResult();
        }


        #endregion

        #region Cluster ConfigurationProfiles

        [HttpGet("GetConfigurationProfiles")]
        [Authorize(Policy = "Clusters.View")]
        public async Task<ActionResult> GetConfigurationProfilesAsync()
        {
            // Lists the profiles with no cluster id, so it is not tied to any one cluster.
            ServiceResponse<List<ConfigurationProfileOutputDto>> serviceResponse = await _clusterService.GetConfigurationProfilesAsync();
            return serviceResponse.ToApiResponseResult();
        }

        [HttpPost("{clusterId}/changeConfigurationProfile")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input)
        {
            // The profile choice in input is applied to the cluster named in the route; the
            // outcome is a bool.
            ServiceResponse<bool> serviceResponse = await _clusterService.ChangeConfigurationProfileAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }


        [HttpPost("{clusterId}/updateClusterName")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpdateClusterNameAsync(long clusterId, [FromBody] UpdateClusterNameRequest input)
        {
            // The input is bound explicitly from the body, and the new name is handed to the
            // service without local checks.
            ServiceResponse<bool> serviceResponse = await _clusterService.UpdateClusterNameAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }


        [HttpPost("{clusterId}/upgradeConfigurationProfile")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        [PreventInDemoMode]
        public async Task<ActionResult> UpgradeConfigurationProfileAsync(long clusterId, [FromBody] UpgradeConfigurationProfileInputDto input)
        {
            // Forwards the body unchanged; the bool result reports only the service's outcome.
            ServiceResponse<bool> serviceResponse = await _clusterService.UpgradeConfigurationProfileAsync(clusterId, input);
            return serviceResponse.ToApiResponseResult();
        }

        #endregion
    }
}
