/*
 * Starts or stops named services on chosen hosts of a cluster, and switches the repository type
 * stored for one of a cluster's target software entries. DoHostsServicesActionAsync loads the
 * cluster read-only and rejects any host that is not in it. It then passes the cluster, the
 * matched hosts and the matched software to the playbook service.
 * ChangeTargetSoftwareRepositoryTypeAsync loads the cluster tracked, edits one entry of
 * TargetSoftwares in place and saves. Both methods return every failure, thrown or not, as a
 * ServiceResponse status.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.WebManager;
using BrameRix.Services.WebManager.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BrameRix.Services
{
    public partial class ClusterService: IClusterService
    {
        /// <summary>
        /// action must be exactly "start" or "stop". The comparison is ordinal, so "Start" falls
        /// through to the unknown-action branch. On success, Data is the playbook service's output,
        /// passed through unchanged.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running DoHostsServicesActionAsync with clusterId: {ClusterId} action: {Action}, input: {Input}",clusterId, action, Utils.GetDtoAsString(input));
                
                // The Include chain is the only way hosts are collected below, through the
                // configuration groups. AsNoTracking fits because nothing here is saved.
                var cluster = await _dbcontext.Clusters.AsNoTracking()
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // A host reached through several configuration groups appears once per group in
                // this list.
                var clusterHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                
                // A cluster with no groups, or with only empty groups, ends here before the input
                // is checked.
                if (clusterHosts == null || clusterHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }
                
                //making sure provided hosts do already exist in the system && they belong to the same cluster
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                // List.Contains is case-sensitive. If the cluster has "a.x" and "b.x", an input of
                // "A.x" or "c.x" fails the whole request with NotFound, and no playbook runs.
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                
                var clusterFQDNs = clusterHosts.Select(h => h.FQDN).ToList();
                foreach (var inputFQDN in inputFQDNs)
                {
                    if (!clusterFQDNs.Contains(inputFQDN))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }
                
                // Fetch the Host entities based on the FQDNs provided in the input
                List<BrameRix.Models.Host> hosts = clusterHosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
                
                // Fetch the TargetSoftware entities based on the Names provided in the input
                List<TargetSoftware> targetSoftwares = cluster.TargetSoftwares.Where(ts => input.Services.Select(s => s.ToLower()).Contains(ts.Name.ToLower())).ToList();

                // hosts keeps cluster order, and an FQDN repeated in the input does not add its
                // host twice. Service names match case-insensitively, so "NIDS" matches "nids".
                // Names with no match are dropped without error, so targetSoftwares may be shorter
                // than input.Services, or empty.
                ServiceResponse<ClusterTaskOutputDto> response;
                if(action == "start")
                {
                    _logger.LogDebug("running playbook to start services: {ServicesNames} on hosts: {Fqdns} in cluster: {ClusterName}",
                        string.Join(", ", targetSoftwares.Select(x => x.Name)), string.Join(", ", hosts.Select(x =>  x.FQDN)), cluster.Name);
                    response = await _ansiblePlaybookService.StartHostsServicesAsync(cluster, hosts, targetSoftwares);
                }
                else if(action == "stop")
                {
                    _logger.LogDebug("running playbook to stop services: {ServicesNames} on hosts: {Fqdns} in cluster: {ClusterName}",
                        string.Join(", ", targetSoftwares.Select(x => x.Name)), string.Join(", ", hosts.Select(x => x.FQDN)), cluster.Name);
                    response = await _ansiblePlaybookService.StopHostsServicesAsync(cluster, hosts, targetSoftwares);
                }
                else
                {
                    _logger.LogError("Unknown service action: {Action}", action);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unknown service action" + action);
                }

                // A failed run keeps the playbook service's Description but is always reported as
                // BackendError.
                if (!response.Success)
                {
                    _logger.LogError("Failed to run task on Hosts: {Description}", response.Description);;
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, response.Description);

                }
                _logger.LogDebug("Exiting DoHostsServicesActionAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                // Any exception lands here, including one from a null input or a null input.Hosts.
                // The caller gets only a generic message; the details go to the logs.
                _logger.LogError(e, "Error in DoHostsServicesActionAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running service action on Host(s).");
            }
        }
        
        /// <summary>
        /// The checks run in order: cluster, then software name (both NotFound), then enum value
        /// (BadRequest). A request with both a bad name and a bad type therefore reports only the
        /// name.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ChangeTargetSoftwareRepositoryTypeAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));
                // FindAsync returns a tracked entity, which SaveChangesAsync needs in order to
                // persist the edit.
                var cluster = await _dbcontext.Clusters.FindAsync(clusterId);
                
                //cluster not found
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.");
                }
                
                //target software name not found
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }
                
                //repository type doesn't exist
                if (!Enum.IsDefined(typeof(RepositoryType), input.NewRepositoryType))
                {
                    _logger.LogError("Invalid Repository Type: {RepositoryType}", input.NewRepositoryType);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Invalid Repository Type: {input.NewRepositoryType}");
                }
                
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Repository = input.NewRepositoryType;
                // TargetSoftwares is mapped as a property of the cluster, not as a navigation.
                // Changing a field on one element may therefore go unseen by change tracking.
                // Marking the property as modified makes SaveChangesAsync write the collection
                // back.
                _dbcontext.Entry(cluster).Property(c => c.TargetSoftwares).IsModified = true;
                
                await _dbcontext.SaveChangesAsync();
                
                _logger.LogDebug("Exiting ChangeTargetSoftwareRepositoryTypeAsync successfully.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (Exception e)
            {
                // A save failure also ends here. None of the earlier returns write anything to the
                // database.
                _logger.LogError(e, "Error in ChangeTargetSoftwareRepositoryTypeAsync: {Msg}", e.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while changing target software repository type.");
            }
        }
    }
}
