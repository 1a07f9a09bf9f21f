/*
 * Adds hosts to and removes hosts from an existing cluster by combining database checks, a
 * config-group settings lookup and a playbook run, then writing the result to the database. Adding
 * checks the licensed host count, the cluster, the monitor interfaces on suricata clusters, the
 * config group and FQDN clashes. It then generates an API key per host, builds settings and runs
 * the playbook, and unless validating it creates a host record for each host the playbook reports
 * as successful. Removing confirms every requested FQDN belongs to the cluster, runs the uninstall
 * playbook and deletes the host rows in one save. Both methods return failures, including caught
 * exceptions, as a ServiceResponse status instead of throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;


namespace BrameRix.Services
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// With ValidateOnly set, the same checks and playbook call run but no host rows are
        /// written, and the result can report that host interfaces differ. Otherwise hosts are
        /// persisted one by one after the playbook.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(long clusterId, AddNewHostsToClusterDto input, bool ValidateOnly)
        {
            try
            {
                _logger.LogDebug("Running AddNewHostsToClusterAsync with clusterId: {Id} with input: {Input} , ValidateOnly: {ValidateOnly}", clusterId, input.GetDtoAsString(), ValidateOnly);

                // The limit counts every host in the system, not just this cluster. For example, a
                // limit of 10 with 8 existing hosts rejects 3 new hosts (11 > 10) but accepts 2
                // (10). The check runs before the cluster lookup, so a license error wins over a
                // missing cluster.
                int allowedServersCount = _appConfig.GetLicensedServersCount();
                int _existingServersCount = await _dbcontext.Hosts.AsNoTracking().CountAsync();
                if (_existingServersCount + input.Hosts.Count > allowedServersCount)
                {
                    _logger.LogError("You will exceed the license limit of allowed number of IDS Hosts of {Count}.", allowedServersCount);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of IDS Hosts of {allowedServersCount}.");
                }

                var cluster = await _dbcontext.Clusters.FindAsync(clusterId);

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // if the output is directed to the UI then make sure all fields are provided.
                if (!ValidateOnly)
                {
                    // The first Any short-circuits when any host has a null list, so the second
                    // Any never reads Count on a null list. Together they reject both null and
                    // empty interface lists.
                    if (cluster.TargetSoftwares.Select(ts => ts.Name.ToLower()).Contains("suricata")
                        && (input.Hosts.Any(elm => elm.InterfacesToMonitor == null) || input.Hosts.Any(elm => elm.InterfacesToMonitor.Count == 0)))
                    {
                        _logger.LogWarning("interfacesToMonitor is not set in hosts");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "interfacesToMonitor is not set in hosts.");
                    }
                }

                // The config group is required on both paths, because its settings feed the
                // playbook and new host rows are attached to it.
                var confGroup = await _dbcontext.ConfGroups.FindAsync(input.ConfGroupId);

                if (confGroup == null)
                {
                    _logger.LogError("Config Group with id: {ConfGroupId} not found", input.ConfGroupId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "ConfGroup not found.");
                }

                _logger.LogDebug("making sure provided hosts do not already exist in the system");

                // All matches are collected before returning, so the caller sees every clashing
                // FQDN at once rather than just the first.
                var hostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var alreadyExistingHosts = await _dbcontext.Hosts.AsNoTracking()
                                        .Where(host => hostsFQDNs.Contains(host.FQDN))
                                        .ToListAsync();

                _logger.LogDebug("{Count} already exist in the system.", alreadyExistingHosts.Count);

                if (alreadyExistingHosts != null && alreadyExistingHosts.Count > 0) // hosts already exist.
                {
                    var HostStatuses = new ClusterTaskOutputDto
                    {
                        HostsStatus = new List<ClusterHostStatus>()
                    };

                    foreach (var host in alreadyExistingHosts)
                    {
                        _logger.LogWarning("host: {FQDN} already exist in the system.", host.FQDN);
                        // Each clash gets its own failed status entry. The request's other hosts
                        // are not listed, and nothing is deployed.
                        HostStatuses.HostsStatus.Add(new ClusterHostStatus { Success = false, FQDN = host.FQDN, Description = "Host already exist in another cluster." });
                    }

                    _logger.LogWarning("{Count} hosts already exist in the system.", alreadyExistingHosts.Count);

                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false, ResponseStatus.BadRequest, "Host(s) already exist in another cluster.", HostStatuses
                    );
                }

                _logger.LogDebug("generating hosts Api Keys for {Count} hosts.", input.Hosts.Count);
                // Keys are assigned onto the input DTOs before the settings lookup and playbook
                // run, so both see them. Later, CreateHostAsync reads the same key back by FQDN,
                // so the stored key matches the deployed one. Keys are generated in validate-only
                // mode too. 32 random bytes encode to a 44-character Base64 string.
                foreach (var host in input.Hosts)
                {
                    byte[] randomBytes = new byte[32];
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(randomBytes);
                        var apiKey = Convert.ToBase64String(randomBytes);
                        host.ApiKey = apiKey;
                    }
                }

                _logger.LogDebug("getting Config Group {Name} settings.", confGroup.Name);
                // A null last-synced value asks for settings without a previous sync baseline.
                // Only Item1 of the returned tuple is passed on to the playbook.
                var cgSettingsResult = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                    confGroupId: input.ConfGroupId,
                    hostInputDtos: input.Hosts,
                    lastSyncedServerSettings: null
                );

                if (!cgSettingsResult.Success)
                {
                    _logger.LogError("failed to get Config Group {Name} settings", confGroup.Name);
                    _logger.LogError(cgSettingsResult.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, cgSettingsResult.Description);
                }

                _logger.LogDebug("running the playbook");
                // The cluster's key pair is stored encrypted and is decrypted only here, just
                // before it is handed to the playbook service.
                var publicKey = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
                var privateKey = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);

                var ansibleOutput = await _ansiblePlaybookService.AddNewHostsToCluster(cluster, input, cgSettingsResult.Data.Item1, ValidateOnly, publicKey, privateKey);

                // A playbook failure aborts the whole request before any database write, so no
                // host from this batch is persisted.
                if (!ansibleOutput.Success)
                {
                    _logger.LogError("Failed adding new hosts to cluster: {Description}", ansibleOutput.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false, ResponseStatus.BackendError, ansibleOutput.Description
                    );
                }

                if (!ValidateOnly)
                {
                    // Hosts the playbook did not report as successful are never written to the
                    // database, but they stay in ansibleOutput.Data, which is returned at the end.
                    var successfulHosts = ansibleOutput.Data.GetSuccessfulHosts();

                    _logger.LogDebug("there was {SuccessfulCount} successful host out of {AllCount} hosts", successfulHosts.Count, input.Hosts.Count);

                    if (successfulHosts.Count == 0)
                    {
                        _logger.LogError("no host were successful, no Host were add to the cluster.");
                        return new ServiceResponse<ClusterTaskOutputDto>(
                            false, ResponseStatus.BackendError, "No Host were successfully added to the cluster.", ansibleOutput.Data
                        );
                    }


                    // A database failure for one host is recorded on that host's status entry and
                    // does not stop the loop. The overall response can therefore be Ok while some
                    // entries report failure.
                    foreach (var host in successfulHosts)
                    {
                        _logger.LogDebug("adding host: {FQDN} to database", host.FQDN);
                        ServiceResponse<HostOutputDto> hostOutput;
                        // The branch with interfaces is taken only on suricata clusters where the
                        // matching input host has a non-empty list. The null and empty case was
                        // already rejected above for this non-validate path. For example, a
                        // suricata host with interfaces [eth1] gets them stored, while any host on
                        // a non-suricata cluster is stored without interfaces.
                        if (cluster.TargetSoftwares.Select(ts => ts.Name.ToLower()).Contains("suricata")
                            && input.Hosts.Where(h => h.FQDN == host.FQDN)?.FirstOrDefault()?.InterfacesToMonitor?.Count != 0)
                            hostOutput = await _hostService.CreateHostAsync(
                                new HostInputDto
                                {
                                    Name = host.FQDN,
                                    FQDN = host.FQDN,
                                    ApiKey = input.Hosts.Where(h => h.FQDN == host.FQDN)?.FirstOrDefault()?.ApiKey,
                                    InterfacesToMonitor = input.Hosts.Where(h => h.FQDN == host.FQDN)?.FirstOrDefault()?.InterfacesToMonitor,
                                    ConfGroup = confGroup
                                }
                            );
                        else
                            hostOutput = await _hostService.CreateHostAsync(
                                new HostInputDto
                                {
                                    Name = host.FQDN,
                                    FQDN = host.FQDN,
                                    ApiKey = input.Hosts.Where(h => h.FQDN == host.FQDN)?.FirstOrDefault()?.ApiKey,
                                    ConfGroup = confGroup
                                }
                            );
                        if (!hostOutput.Success)
                        {
                            _logger.LogError("Failed to add host to database");
                            _logger.LogError(hostOutput.Description);
                            host.Success = false;
                            host.Description = "Failed to add host to database: " + hostOutput.Description;
                        }
                        else
                        {
                            _logger.LogDebug("Host {FQDN} has been successfully deployed to the cluster", host.FQDN);
                            host.Description = "Host " + host.FQDN + " has been successfully deployed to the cluster";
                        }
                    }
                }
                else if (ValidateOnly && !ansibleOutput.Data.AreInterfacesUniformInHosts())
                {
                    _logger.LogDebug("host interfaces are not uniform.");
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        true, ResponseStatus.InterfacesAreNotUniform, ansibleOutput.Data
                    );
                }
                _logger.LogDebug("Exiting AddNewHostsToClusterAsync successfully.");

                return new ServiceResponse<ClusterTaskOutputDto>(
                    true, ResponseStatus.Ok, ansibleOutput.Data
                );
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in AddNewHostsToClusterAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while adding host(s) to cluster."
                );
            }
        }

        /// <summary>
        /// Validation is all-or-nothing. When ForceRemoveUnresponsiveHosts is set, rows are deleted
        /// even if the uninstall playbook fails.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input)
        {
            try
            {
                _logger.LogDebug("Running RemoveHostsFromClusterAsync with clusterId: {ClusterId} with input: {Input}", clusterId, input.GetDtoAsString());

                // Hosts are reachable only through the cluster's config groups, so both levels are
                // eager-loaded. These entities are untracked and cannot be removed directly, which
                // is why rows are queried again below.
                var cluster = await _dbcontext.Clusters
                                        .AsNoTracking()
                                        .Where(c => c.Id == clusterId)
                                        .Include(c => c.ConfGroups)
                                        .ThenInclude(cg => cg.Hosts)
                                        .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                // A cluster with no hosts returns NotFound before the input is checked at all.
                if (hosts.Count == 0)
                {
                    _logger.LogWarning("Couldn't get Cluster hosts.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Couldn't get Cluster hosts.");
                }

                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var hostsFQDNs = hosts.Select(h => h.FQDN).ToList();

                // A single FQDN outside the cluster rejects the whole request. For example, input
                // {a, x} against cluster hosts {a, b} fails on x, and nothing is uninstalled or
                // deleted.
                foreach (var fqdn in inputFQDNs)
                {
                    if (!hostsFQDNs.Contains(fqdn))
                    {
                        _logger.LogWarning("Hosts {InputFQDNs} not found in the provided cluster", string.Join(", ", inputFQDNs));
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                var hostsToRemove = hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();

                _logger.LogDebug("getting host specific settings");
                // This call is synchronous despite its name. Its JSON result is passed unchanged
                // to the uninstall playbook.
                var appendedHostsSpecificSettings = _confGroupService.GetHostSpecificSettingsAsJson(hostsToRemove);

                if (!appendedHostsSpecificSettings.Success)
                {
                    _logger.LogError(appendedHostsSpecificSettings.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, appendedHostsSpecificSettings.StatusCode, "failed to get host specific settings: " + appendedHostsSpecificSettings.Description);
                }

                _logger.LogDebug("running playbook to uninstall hosts from cluster");
                var ansibleOutput = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster, hostsToRemove, appendedHostsSpecificSettings.Data);

                // With the force flag set, a failed playbook is ignored, and the database rows are
                // still removed so unreachable hosts can leave the cluster.
                if (!ansibleOutput.Success && !input.ForceRemoveUnresponsiveHosts)
                {
                    _logger.LogError("Failed to remove hosts from cluster: {Description}", ansibleOutput.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, ansibleOutput.Description);
                }

                _logger.LogDebug("removing hosts from database");
                foreach (var fqdn in inputFQDNs)
                {
                    // This query is tracked, unlike the earlier cluster load, so Remove can stage
                    // a real delete. FQDNs were already confirmed to belong to this cluster.
                    var host = await _dbcontext.Hosts
                                            .Where(h => h.FQDN == fqdn)
                                            .FirstOrDefaultAsync();
                    if (host != null)
                    {
                        _logger.LogDebug("removing host: {FQDN}", host.FQDN);
                        // Remove only stages the delete. If a later FQDN is not found, the method
                        // returns before SaveChangesAsync, so none of the staged removals are
                        // saved here.
                        _dbcontext.Hosts.Remove(host);
                    }
                    else
                    {
                        _logger.LogError("Host(s) not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                _logger.LogDebug("saving all changes to database");
                // All staged deletes are written in a single save after every requested host has
                // been found.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting RemoveHostsFromClusterAsync successfully.");

                // On the forced path this returns the playbook's data even though the playbook
                // itself reported failure.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, ansibleOutput.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RemoveHostsFromClusterAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while removing host(s) from cluster.");
            }
        }
    }
}
