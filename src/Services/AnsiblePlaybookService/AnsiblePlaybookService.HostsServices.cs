/*
 * Four operations that each run the shared RunTasksOnRegisteredHosts helper on a cluster's hosts
 * with a different tag list: start, stop, uninstall, or configure plus optional extra tags. Each
 * one logs its inputs at debug level and awaits the helper. On failure it passes the helper's
 * status code, error summary and structured errors straight through, and on success it wraps the
 * helper's data in a new success response. Any exception is logged and turned into a BackendError
 * failure with a fixed message, so callers always get a ServiceResponse instead of an exception.
 * The methods share only the logger and can be called in any order.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {

        #region StartHostsServicesAsync
        /// <summary>
        /// Start target software services on registered hosts async
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings)
        {
            // The try block also covers the first log call, so a null cluster fails on
            // cluster.Name and comes back as a BackendError failure instead of throwing to the
            // caller.
            try
            {
                _logger.LogDebug("Running StartHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}", cluster.Name, hosts.GetDtoAsString(), targetSoftwares);

                // Sends the single tag "start" and wraps the one settings string as a one-element
                // collection, as the helper expects; the target software collection is passed on
                // unchanged.
                var resp = await RunTasksOnRegisteredHosts(cluster, hosts, ["start"], targetSoftwares, [hostSpecificSettings]);

                // The helper's own status code and errors are relayed without remapping, so the
                // caller sees the underlying cause instead of a generic backend error.
                if (!resp.Success)
                {
                    // Software names are joined with ", ", so entries named A and B log as "A, B";
                    // a null targetSoftwares would throw here on Select and end in the catch
                    // block.
                    _logger.LogDebug("Failed to start {Softwares} services on hosts in Cluster: {Name}. StatusCode: {StatusCode}, ErrorSummary: {ErrorSummary}, Details: {Details}",
                        string.Join(", ", targetSoftwares.Select(ts => ts.Name)), cluster.Name, resp.StatusCode, resp.ErrorSummary, resp.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(resp.StatusCode, resp.ErrorSummary, resp.StructuredErrors);
                }
                _logger.LogDebug("Successfully started {Softwares} services on hosts in Cluster: {Name}.", string.Join(", ", targetSoftwares.Select(ts => ts.Name)), cluster.Name);

                // Only resp.Data is carried into the new success response; anything else on resp
                // is dropped.
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(resp.Data);
            }
            catch (Exception ex)
            {
                // The error entry records the exception and its message, and the next line writes
                // the full exception text, including the stack trace, at debug level only.
                _logger.LogError(ex, "Error in StartHostsServicesAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                // The caller gets a fixed message, and none of the exception's details reach the
                // response.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while starting hosts services.");
            }
        }
        #endregion


        #region StopHostsServicesAsync
        /// <summary>
        /// Stop target software services on registered hosts async
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running StopHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}", cluster.Name, hosts.GetDtoAsString(), targetSoftwares);

                // Same flow as the start path, with "stop" as the only tag.
                var resp = await RunTasksOnRegisteredHosts(cluster, hosts, ["stop"], targetSoftwares, [hostSpecificSettings]);

                if (!resp.Success)
                {
                    // Unlike the start path, this logs the collection object itself instead of the
                    // joined names, and it omits the status code.
                    _logger.LogDebug("Failed to stop {TargetSoftwares} services for Cluster: {Name}. Error: {ErrorSummary}, StructuredErrors: {StructuredErrors}",
                        targetSoftwares, cluster.Name, resp.ErrorSummary, resp.StructuredErrors.ToLogString());

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(resp.StatusCode, resp.ErrorSummary, resp.StructuredErrors);
                }
                _logger.LogDebug("Successfully stopped hosts services for Cluster: {Name}", cluster.Name);


                return ServiceResponse<ClusterTaskOutputDto>.Succeed(resp.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in StopHostsServicesAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while stopping hosts services.");
            }
        }
        #endregion


        #region UninstallHostsFromClusterAsync
        /// <summary>
        /// Uninstall target software from registered hosts async
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster, List<Host> hosts, string hostsSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running UninstallHostsFromClusterAsync to Cluster: {Name} with hosts: {Hosts}", cluster.Name, hosts.GetDtoAsString());

                // No target software collection is passed, so only the "uninstall" tag and the
                // settings select what the helper runs.
                var resp = await RunTasksOnRegisteredHosts(cluster, hosts, ["uninstall"], null, [hostsSpecificSettings]);

                if (!resp.Success)
                {
                    _logger.LogDebug("Failed to uninstall hosts from cluster: {Name}. Error summary: {ErrorSummary}, Details: {Details}", cluster.Name, resp.ErrorSummary, resp.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(resp.StatusCode, resp.ErrorSummary, resp.StructuredErrors);
                }

                // The success log serializes the task output, so it can be large at debug level.
                _logger.LogDebug("Successfully completed UninstallHostsFromClusterAsync for Cluster: {Name}. Output: {Output}", cluster.Name, resp.Data.GetDtoAsString());
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(resp.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UninstallHostsFromClusterAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while uninstalling hosts from cluster.");
            }
        }
        #endregion


        #region UpdateHostsConfigAsync
        /// <summary>
        /// Update configurations of target software on registered hosts async
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings, IEnumerable<string>? additionalTags = null)
        {
            try
            {
                _logger.LogDebug("Running UpdateHostsConfigAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwareSettings: {TargetSoftwareSettings}", cluster.Name, hosts.GetDtoAsString(), targetSoftwareSettings);

                // "configure" always comes first; extra tags follow in the order given and are not
                // deduplicated, so ["x", "configure"] produces ["configure", "x", "configure"].
                List<string> tags = ["configure"];
                // A null or empty additionalTags both leave the list as just "configure".
                if (additionalTags != null)
                {
                    tags.AddRange(additionalTags);
                }
                // Here the single settings entry is the target software settings string, and no
                // software collection is passed, as in uninstall.
                var resp = await RunTasksOnRegisteredHosts(cluster, hosts, tags, null, [targetSoftwareSettings]);

                if (!resp.Success)
                {
                    _logger.LogDebug("Failed to update hosts configuration for Cluster: {Name} with hosts: {Hosts}, targetSoftwareSettings: {TargetSoftwareSettings}. Error: {Error}, Details: {Details}",
                        cluster.Name, hosts.GetDtoAsString(), targetSoftwareSettings, resp.ErrorSummary, resp.StructuredErrors.ToLogString());
                    // The helper's failure details are returned unchanged, matching the other
                    // three operations.
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(resp.StatusCode, resp.ErrorSummary, resp.StructuredErrors);
                }
                _logger.LogDebug("Successfully updated hosts configuration for Cluster: {Name} with hosts: {Hosts}, targetSoftwareSettings: {TargetSoftwareSettings}", cluster.Name, hosts.GetDtoAsString(), targetSoftwareSettings);

                return ServiceResponse<ClusterTaskOutputDto>.Succeed(resp.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateHostsConfigAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                // As in the other operations, the caller gets a fixed BackendError message and the
                // details stay in the logs.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while Updating hosts Configurations.");
            }
        }
        #endregion

    }
}
