/*
 * Pushes configuration to a chosen subset of a cluster's hosts, then puts their services back into
 * the state recorded for them. UpdateHostsConfigAsync loads the cluster with its configuration
 * groups, hosts and service instances, and rejects the request if any requested FQDN is not in the
 * cluster. It then handles each configuration group in ascending Id order: it fetches the group's
 * inherited attributes with host-specific settings, runs the playbook for the group's requested
 * hosts, records one status per host, clears the needs-update flag for hosts that succeeded and
 * passes those hosts to RestoreRecordedServiceStateAsync. Per-group failures are collected rather
 * than thrown, so later groups still run. At the end, any failed host makes the whole response a
 * failure carrying every collected structured error, while service-step problems alone give a
 * success with warnings.
 */
using System.Reflection.Emit;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cronos;
using BrameRix.Helpers;
using Microsoft.Extensions.Caching.Memory;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{

    /// <summary>
    /// Returns NotFound before anything is pushed when the cluster or any requested host is
    /// missing. A repeated FQDN in input.Hosts still yields one host, because hosts are picked from
    /// the cluster rather than from the input. additionalTags go to the playbook call and
    /// additionalConfigurationProfilesToInclude to the attribute lookup.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(
        long clusterId,
        UpdateHostsConfigDto input,
        IEnumerable<string>? additionalTags = null,
        ICollection<ConfigurationProfile>? additionalConfigurationProfilesToInclude = null)
    {
        try
        {
            _logger.LogDebug("Running UpdateHostsConfigAsync with clusterId: {Id} with input: {Input}",
                clusterId,
                Utils.GetDtoAsString(input, 500));
            // The whole include chain is loaded up front because later steps read each group's
            // Hosts, each host's ServicesInstances and each host's ConfGroup from these entities.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {Id} not found", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.NotFound, "Cluster was not found.");
            }

            var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
            _logger.LogDebug("making sure provided hosts do already exist in the system " +
                            "&& they belong to the same cluster");
            // Matching is an in-memory, case-sensitive string comparison against the loaded hosts
            // of all groups.
            var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts)
                .Where(h => inputFQDNs.Contains(h.FQDN))
                .ToList();

            // Only the first missing FQDN is reported: with input [h1, h2, h3] and only h1 in the
            // cluster, the error names h2.
            var fqdnNotFound = inputFQDNs
                .Find(fqdn => !dbHosts.Exists(h => h.FQDN == fqdn));
            if (fqdnNotFound != null)
            {
                _logger.LogError("Host {FQND} not found in Cluster {Name}.", fqdnNotFound, cluster.Name);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.NotFound, $"Host {fqdnNotFound} not found in Cluster {cluster.Name}.");
            }

            // HostsStatus starts empty so each group can add its statuses in turn.
            var output = new ClusterTaskOutputDto
            {
                HostsStatus = []
            };
            // localStructuredErrors holds attribute-lookup failures, ansibleResponses the failed
            // playbook responses, and the two serviceStep lists the service-restore problems; they
            // are merged only when some host failed.
            var localStructuredErrors = new List<StructuredErrorDetail>();
            var ansibleResponses = new List<ServiceResponse<ClusterTaskOutputDto>>();
            var serviceStepWarnings = new List<string>();
            var serviceStepStructuredErrors = new List<StructuredErrorDetail>();
            //run playbook one config group per time since their settings can differ differs
            _logger.LogDebug("running playbook one config group per time since their settings can differ differs.");
            // Ordering by Id keeps the per-group runs in a stable order from call to call.
            var configGroups = dbHosts.Select(h => h.ConfGroup).Distinct().OrderBy(cg => cg.Id).ToList();
            foreach (var configGroup in configGroups)
            {
                _logger.LogDebug("working on config group {Name}", configGroup.Name);
                // These DTOs carry each host's ApiKey and service instances so the attribute
                // lookup can merge host-specific settings.
                var cgHostsToUpdate = dbHosts
                    .Where(h => h.ConfGroup.Id == configGroup.Id)
                    .Select(h => new HostInputDto
                    {
                        FQDN = h.FQDN,
                        ApiKey = h.ApiKey,
                        ServicesInstances = h.ServicesInstances.ToInputDto()
                    })
                    .ToList();
                _logger.LogDebug("{HostsToUpdate} hosts needs to be updated in this config group: {Fqdns}",
                    cgHostsToUpdate.Count,
                    string.Join(", ", cgHostsToUpdate.Select(x => x.FQDN)));
                _logger.LogDebug("getting config group {Name} settings", configGroup.Name);
                // Item1 of the returned data is the attribute payload later handed to the
                // playbook; the three null arguments are passed as null.
                var attrsRes = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                    configGroup.Id,
                    cgHostsToUpdate,
                    null,
                    additionalConfigurationProfilesToInclude,
                    null);
                // A failed lookup marks every host of this group as failed with the same summary
                // and skips the playbook, the flag clearing and the service restore for them.
                // Because localStructuredErrors is then non-empty, the final status code is always
                // BackendError.
                if (!attrsRes.Success)
                {
                    _logger.LogDebug("failed to get config group {Name} settings", configGroup.Name);
                    _logger.LogError(attrsRes.ErrorSummary);
                    // Skip this config group and record failures individually so the
                    // fan-out response model is produced at the end.
                    foreach (var h in cgHostsToUpdate.Select(h => h.FQDN))
                    {
                        output.HostsStatus.Add(new ClusterHostStatus { Success = false, FQDN = h, Description = attrsRes.ErrorSummary });
                        localStructuredErrors.Add(new StructuredErrorDetail
                        {
                            Host = h,
                            TaskErrors = new List<TaskError> { new() { Message = attrsRes.ErrorSummary } }
                        });
                    }
                    continue;
                }
                _logger.LogDebug("config group {Name} settings: {ConfAttrsWithHostSpecificSettingsJsonString}",
                    configGroup.Name,
                    attrsRes.Data.Item1);
                // These are the host entities for the same requested hosts, needed by the playbook
                // service and by the service restore, whereas cgHostsToUpdate holds DTOs.
                var cgHosts = configGroup.Hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
                _logger.LogDebug("running playbook to update hosts config");
                var ansibleResult = await _ansiblePlaybookService.UpdateHostsConfigAsync(cluster, cgHosts, attrsRes.Data.Item1, additionalTags);
                // A failed response is kept for its status code and structured errors in the final
                // merge; statuses are still built for the group below.
                if (!ansibleResult.Success)
                {
                    _logger.LogDebug("Failed to update hosts configurations files.");
                    ansibleResponses.Add(ansibleResult);
                    _logger.LogDebug("{Description}",
                        ansibleResult.ErrorSummary ?? ansibleResult.StructuredErrors.ToShortSummary(300)
                    );
                }
                // In both branches every requested host of the group gets exactly one status; the
                // failed branch gives hosts the fallback description passed here.
                var hostResults = ansibleResult.Success
                    ? BuildHostStatusesForSuccessfulRun(
                        cgHostsToUpdate.Select(h => h.FQDN),
                        ansibleResult.Data)
                    : BuildHostStatusesForFailedRun(
                        cgHostsToUpdate.Select(h => h.FQDN),
                        ansibleResult,
                        "Failed to update host configuration.");
                output.HostsStatus.AddRange(hostResults);

                // Clear the runtime needs-config-update flag for hosts that just succeeded
                await ClearNeedsConfigUpdateFlagAsync(
                    cluster,
                    hostResults.Where(h => h.Success).Select(h => h.FQDN));

                // put the host back into the recorded service state if we pushed a
                // config to it and the handling of all the hosts of this cluster is
                // not disabled
                var configuredHosts = cgHosts
                    .Where(h => hostResults.Exists(r => r.Success
                                                        && string.Equals(r.FQDN, h.FQDN, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // Only hosts whose status succeeded are restored, matched case-insensitively; with
                // none, the restore returns an empty outcome at once.
                var serviceStateOutcome = await RestoreRecordedServiceStateAsync(cluster, configuredHosts);
                serviceStepStructuredErrors.AddRange(serviceStateOutcome.StructuredErrors);
                // A restore failure is appended to the host's description but leaves Success true,
                // so it never counts as a failed host. An empty description "" with reason r
                // becomes r, while "done" becomes "done r"; each reason is also kept as the
                // warning "fqdn: reason".
                foreach (var status in hostResults.Where(r => serviceStateOutcome.HostFailures.ContainsKey(r.FQDN)))
                {
                    var reason = serviceStateOutcome.HostFailures[status.FQDN];
                    status.Description = string.IsNullOrWhiteSpace(status.Description)
                        ? reason
                        : status.Description + " " + reason;
                    serviceStepWarnings.Add(status.FQDN + ": " + reason);
                }
            }

            //cast also ansibleResponses.StructuredErrors to List<StructuredErrorDetail>
            //merge it with local message lists and return it
            _logger.LogDebug("{Count} hosts failed", output.GetFailedHosts().Count);
            // Any failed host, from a lookup or a playbook run, makes the whole response a failure
            // even if other groups succeeded.
            if (output.GetFailedHosts().Count > 0)
            {
                _logger.LogDebug("failed to update config of hosts: {FQDNs}", string.Join(", ", output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description)));
                //gather all the structured errors into one list
                var structuredErrors = new List<StructuredErrorDetail>(localStructuredErrors);
                // Responses without structured errors are skipped so the merge never adds from a
                // null list.
                structuredErrors.AddRange(ansibleResponses
                    .Where(r => r.StructuredErrors != null)
                    .SelectMany(r => r.StructuredErrors));
                structuredErrors.AddRange(serviceStepStructuredErrors);

                // If both failed playbooks returned the same code and no lookup failed, that code
                // is kept; two different codes, any lookup failure, or only lookup failures (an
                // empty list) give BackendError.
                var distinctErrorCodes = ansibleResponses
                    .Select(r => r.StatusCode)
                    .Distinct()
                    .ToList();
                //if we have just one kind of error (to be avoid to force everything to 500) use that error code
                //otherwise use backend error
                var responseStatusCode = localStructuredErrors.Count == 0 && distinctErrorCodes.Count == 1
                    ? distinctErrorCodes[0]
                    : ResponseStatus.BackendError;


                var message = "failed to update config of hosts: " + string.Join(",",
                    output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description));
                // Service warnings are folded into the message, since a failed response here
                // carries no separate warning list.
                if (serviceStepWarnings.Count > 0)
                    message += " Also: " + string.Join("; ", serviceStepWarnings);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    responseStatusCode,
                    message,
                    structuredErrors);
            }

            // Every host was configured, yet some service restores reported problems.
            if (serviceStepWarnings.Count > 0)
            {
                _logger.LogDebug("Exiting UpdateHostsConfigAsync: every host was configured, with warnings: {Warnings}",
                    string.Join("; ", serviceStepWarnings));
                return ServiceResponse<ClusterTaskOutputDto>.SucceedWithWarnings(
                    serviceStepWarnings, output);
            }
            _logger.LogDebug("Exiting UpdateHostsConfigAsync successfully.");
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(output);
        }
        catch (Exception e)
        {
            // Any exception, including one raised in a later group, returns BackendError, and work
            // already done for earlier groups is not undone here.
            _logger.LogError(e, "Error in UpdateHostsConfigAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return ServiceResponse<ClusterTaskOutputDto>
                .Fail(ResponseStatus.BackendError,
                    "Unexpected error encountered while updating hosts config, error: " + e.Message);
        }
    }

    /// <summary>
    /// Builds the per host status list for a run that succeeded as a whole. The
    /// playbook output is merged with the hosts of the request, since some targets can
    /// return no per host status; hosts missing from the output are reported as succeeded.
    /// </summary>
    private static List<ClusterHostStatus> BuildHostStatusesForSuccessfulRun(
        IEnumerable<string> hostFQDNs,
        ClusterTaskOutputDto? runOutput)
    {
        // Entries of the run output for hosts not requested are dropped. With requested [web1,
        // web2] and an output holding only a failed WEB1, web1 takes that WEB1 entry as it stands
        // and web2 gets a new success. A null output or a null HostsStatus marks every host as
        // succeeded.
        return hostFQDNs
            .Select(fqdn =>
            {
                // match by FQDN case insensitively, since FQDNs can come with different
                // casings and would otherwise end up duplicated in the output
                return runOutput?.HostsStatus?.Find(
                           h => string.Equals(h.FQDN, fqdn, StringComparison.OrdinalIgnoreCase))
                       ?? new ClusterHostStatus { Success = true, FQDN = fqdn };
            })
            .ToList();
    }
    /// <summary>
    /// Puts the services of a cluster back into the state they were recorded into the
    /// data model for the hosts of this cluster, after their configuration has been
    /// pushed.
    /// Only Suricata and the target softwares linked to the cluster are handled. Existing
    /// clusters without service control are left as they are.
    /// Failures of this part are reported as warnings: a failure here must not hide the
    /// configuration result already determined for the hosts.
    /// </summary>
    private async Task<ServiceStateRestoreOutcome> RestoreRecordedServiceStateAsync(
        Cluster cluster, List<Host> configuredHosts)
    {
        // The outcome is returned empty on every early exit, so callers can always read its lists.
        var outcome = new ServiceStateRestoreOutcome();
        if (configuredHosts.Count == 0)
            return outcome;
        // For Existing clusters, service control must be explicitly true; null Capabilities count
        // as disabled. Other deployment types always go on.
        if (cluster.DeploymentType == DeploymentType.Existing && cluster.Capabilities?.ServiceControl != true)
        {
            _logger.LogDebug(
                "Service control is not enabled for Existing cluster {Name}, leaving the services of the configured hosts as they are",
                cluster.Name);
            return outcome;
        }

        // A null TargetSoftwares is treated as empty, and only the first IDS entry matched by
        // IsSuricataTargetSoftware drives the stop and start steps.
        var targetSoftwares = (cluster.TargetSoftwares ?? []).ToList();
        var suricataTargetSoftware = targetSoftwares.FirstOrDefault(IsSuricataTargetSoftware);
        if (suricataTargetSoftware == null)
        {
            _logger.LogDebug(
                "Cluster {Name} has no Suricata target software, no Suricata instance to put back into its recorded state",
                cluster.Name);
        }
        else
        {
            // Instances are split by their recorded state; the stop step runs before the start
            // step, and both write into the same outcome.
            var (instancesToStop, instancesToStart) =
                SplitSuricataInstancesByRecordedState(configuredHosts);
            await RunSuricataInstancesServiceStepAsync(
                cluster, configuredHosts, suricataTargetSoftware,
                SuricataInstancesStopAction, instancesToStop, outcome);
            await RunSuricataInstancesServiceStepAsync(
                cluster, configuredHosts, suricataTargetSoftware,
                SuricataInstancesStartAction, instancesToStart, outcome);
        }

        //the target softwares of this cluster other than Suricata are restarted
        var otherTargetSoftwares = targetSoftwares
            .Where(ts => !IsSuricataTargetSoftware(ts))
            .ToList();
        // The other target softwares are restarted only when at least one is linked to the
        // cluster, and their problems go into the same outcome.
        if (otherTargetSoftwares.Count > 0)
            await RestartOtherTargetSoftwaresAsync(cluster, configuredHosts, otherTargetSoftwares, outcome);

        return outcome;
    }

    /// <summary>
    /// Both conditions must hold: the IDS type and a case-insensitive name match.
    /// </summary>
    private static bool IsSuricataTargetSoftware(TargetSoftware targetSoftware)
    {
        return targetSoftware.Type == Dtos.ClusterDtos.SoftwareType.IDS
               && string.Equals(targetSoftware.Name, "Suricata", StringComparison.OrdinalIgnoreCase);
    }
}
