/*
 * Manages configuration groups inside a cluster and the versioned configuration sets that hold
 * their attribute values, and renders a group's settings into the JSON used for deployment.
 * Create, update and revert each stage a new ConfSet whose Version is one above the highest
 * Version found across the whole cluster. Update and revert then fill that set through the
 * conf-attribute service and flag the affected hosts with NeedsConfigUpdate. Delete and move
 * reassign hosts between groups of the same cluster in the same way. The read path builds a flat
 * JSON object of attribute keys plus a "hostSpecificSettings" entry, produced by the same private
 * helper the standalone host JSON method uses, and every public method turns exceptions into a
 * failed ServiceResponse instead of throwing.
 */
using BrameRix.Data;
using BrameRix.Models;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Dynamic;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Services
{
    /// <summary>
    /// Each writing method stages all of its additions, removals and flag changes on _dbcontext and
    /// commits them with one SaveChangesAsync at its end, so an early return skips that commit for
    /// the method's own changes.
    /// </summary>
    public class ConfGroupService : IConfGroupService
    {
        // fields
        private readonly BrameRixContext _dbcontext;
        /// <summary>
        /// Supplies the attribute lists a new ConfSet is built from: cluster defaults for an
        /// update, the non-inherited attributes of an older set for a revert, and the inherited
        /// view of the latest set for rendering.
        /// </summary>
        private readonly IConfSetService _confSetService;
        /// <summary>
        /// Creates each ConfAttribute linked to a new ConfSet and a configuration profile id, and
        /// supplies default settings for a cluster that is still being set up and has no stored
        /// group yet.
        /// </summary>
        private readonly IConfAttributeService _confAttributeService;
        private readonly ILogger<ConfGroupService> _logger;

        // constructor

        public ConfGroupService(BrameRixContext dbcontext, IConfSetService confSetService, IConfAttributeService confAttributeService, ILogger<ConfGroupService> logger)
        {
            _dbcontext = dbcontext;
            _confSetService = confSetService;
            _confAttributeService = confAttributeService;
            _logger = logger;
        }

        /// <summary>
        /// Creates a group under input.ClusterId together with an empty initial ConfSet. A missing
        /// cluster gives NotFound and a name already used in that cluster gives BadRequest, both
        /// before anything is staged.
        /// </summary>
        public async Task<ServiceResponse<ConfGroup>> CreateConfGroupAsync(CreateConfGroupInputDto input)
		{
			try
            {
                _logger.LogDebug("running CreateConfGroupAsync with ConfGroup: " + input.Name);
                // The include chain loads every group of the cluster with its ConfSets and Hosts,
                // because the duplicate-name check and the cluster-wide version lookup below both
                // run in memory over these collections.
                var cluster = await _dbcontext.Clusters.Where(c => c.Id == input.ClusterId).Include(c => c.ConfGroups).ThenInclude(cg => cg.ConfSets).Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).FirstOrDefaultAsync();
                if (cluster == null)
                {
                    _logger.LogError($"Cluster with Id: {input.ClusterId} not found.");
                    return new ServiceResponse<ConfGroup>(success: false, statusCode: ResponseStatus.NotFound, description: $"Cluster with Id: {input.ClusterId} not found.");
                }
                _logger.LogDebug("Cluster is: " + cluster.Name);
                // Both sides are lowercased before comparing, so "Prod" is rejected when "prod"
                // already exists; ToLower here follows the current culture's casing rules.
                List<string> confGroupsInCluster = cluster.ConfGroups.Select(cg => cg.Name.ToLower()).ToList();
                if (confGroupsInCluster.Contains(input.Name.ToLower()))
                {
                    _logger.LogWarning("Cluster already have a Config Group with the name \"" + input.Name + "\", please choose a different name.");
                    return new ServiceResponse<ConfGroup>(success: false, statusCode: ResponseStatus.BadRequest, description: "Cluster already have a Config Group with the name \"" + input.Name + "\", please choose a different name.");
                }
                // populate the new confgroup with data
                var newConfGroup = new ConfGroup
                {
                    Name = input.Name,
                    Description = input.Description,
                    Cluster = cluster
                };

                // find the latest confset
                var latestConfSet = cluster.ConfGroups.SelectMany(cg => cg.ConfSets).OrderByDescending(cs => cs.Version).FirstOrDefault();
                // Versions are numbered across the whole cluster, not per group: if one group's
                // sets reach version 3 and another's reach 7, the new group's initial set gets
                // version 8.
                _logger.LogDebug($"latest Config Set version in the cluster is: {latestConfSet.Version}");
                // The initial set carries no attributes; it only gives the new group its first
                // version number.
                var newConfSet = new ConfSet
                {
                    ConfGroup = newConfGroup,
                    Notes = "Initial Configuration.",
                    Version = latestConfSet.Version + 1,
                };

                _logger.LogDebug("adding new Config Group: " + newConfGroup.Name);
                // Both entities are added before one SaveChangesAsync, so the group and its first
                // set are written together; newConfSet holds the group object itself, letting EF
                // Core fill the set's foreign key during the save.
                await _dbcontext.ConfGroups.AddAsync(newConfGroup);
                _logger.LogDebug($"adding new Empty ConfSet for this new Config Group with version: {latestConfSet.Version + 1}");
                await _dbcontext.ConfSets.AddAsync(newConfSet);
                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
				_logger.LogDebug("Exiting CreateConfGroupAsync successfully.");
                // The returned ConfGroup is a fresh object holding only Id, Name and Description,
                // so the response carries none of the loaded Cluster, ConfSets or Hosts; Id is
                // read after SaveChangesAsync so a key generated by the database is already
                // present.
                return new ServiceResponse<ConfGroup>(success: true, statusCode: ResponseStatus.Ok, data: new ConfGroup {Id = newConfGroup.Id, Name = newConfGroup.Name, Description = newConfGroup.Description});
            }
			catch (Exception e)
            {
				_logger.LogError("Error in CreateConfGroupAsync: " + e.Message);
				_logger.LogDebug(e.ToString());
                // Any exception, including a failed save, is reported as BackendError with a
                // generic description; the message and stack trace go only to the log.
                return new ServiceResponse<ConfGroup>(success: false, statusCode: ResponseStatus.BackendError, description: "Unexpected error encountered while creating new Config Group.");
            }
		}

        /// <summary>
        /// Deletes a group, its ConfSets and their ConfAttributes, after moving its hosts into the
        /// cluster's "Default" group. An unknown id gives NotFound and the group named "Default"
        /// gives BadRequest.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteConfGroupAsync(DeleteConfGroupInputDto input)
        {
            try
            {
                _logger.LogDebug($"running DeleteConfGroupAsync with Id: {input.Id}");
                // The includes load the cluster's groups (to locate Default), the group's hosts
                // (to move them) and its ConfSets with their ConfAttributes, so each of these can
                // be removed explicitly below.
                var confGroup = await _dbcontext.ConfGroups.Where(cg => cg.Id == input.Id).Include(cg => cg.Cluster).ThenInclude(cluster => cluster.ConfGroups).Include(cg => cg.Hosts).Include(cg => cg.ConfSets).ThenInclude(cs => cs.ConfAttributes).FirstOrDefaultAsync();
                if (confGroup == null)
                {
                    _logger.LogWarning($"Config group with Id: {input.Id} not found");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: $"Config group with Id: {input.Id} not found");
				}
                _logger.LogDebug("Config Group found with Name: " + confGroup.Name);

                // The comparison is exact and case-sensitive, so only a group named exactly
                // "Default"; the same literal selects the target group below and decides the
                // host-flagging scope in update and revert.
                if (confGroup.Name == "Default")
                {
					_logger.LogWarning("Default Configuration Group can not be deleted");
					return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BadRequest, description: "Default Configuration Group can not be deleted.");
                }

                // The target is chosen from the same cluster's groups, so moved hosts stay within
                // their cluster.
                var defaultConfGroup = confGroup.Cluster.ConfGroups.Where(cg => cg.Name == "Default").FirstOrDefault();
				_logger.LogDebug("Moving hosts from deleted Config Group to the Default Config Group, Hosts: {fqdns}", string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
                // Each moved host gets NeedsConfigUpdate because its effective configuration now
                // comes from a different group.
                foreach (var host in confGroup.Hosts)
                {
                    host.ConfGroup = defaultConfGroup;
                    host.NeedsConfigUpdate = true;
                    _logger.LogDebug("setting NeedsConfigUpdate flag for host {fqdn}", host.FQDN);
				}
                _logger.LogDebug("deleting the config group");
                // Removal is only staged here: the group, each of its ConfSets and every
                // ConfAttribute of those sets are marked deleted and leave the database together
                // in the single save below.
                _dbcontext.Remove(confGroup);
                _logger.LogDebug("deleting the config Sets");
                foreach (var confset in confGroup.ConfSets)
                {
                    _dbcontext.Remove(confset);
                }
                _logger.LogDebug("deleting the config attributes");
                foreach (var confattribute in confGroup.ConfSets.SelectMany(cs => cs.ConfAttributes))
                {
                    _dbcontext.Remove(confattribute);
                }
                _logger.LogDebug("saving all changes to database");
                // One SaveChangesAsync commits the host moves and all removals together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteConfGroupAsync successfully.");
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception e)
            {
                _logger.LogError("Error in DeleteConfGroupAsync: " + e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, description: "Unexpected error encountered while deleting Config Group.");
            }
        }

        /// <summary>
        /// Records a new version of a group's settings. It builds a ConfSet with the next
        /// cluster-wide version, writes attributes from the cluster defaults overridden by
        /// input.ChangedTargetSoftwaresSettings, then flags hosts for an update and saves once.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateConfGroupSettingsAsync(long confGroupId, UpdateConfGroupSettingsInputDto input)
        {
            try
            {
                _logger.LogDebug("running UpdateConfGroupSettingsAsync on confGroupId: {confGroupId}", confGroupId);
                _logger.LogTraceIfDebugBuild("changedTargetSoftwaresSettings: {changedTargetSoftwaresSettings}", input.ChangedTargetSoftwaresSettings);
                // Includes load the cluster's groups with their hosts (all of them are flagged
                // when Default changes), the cluster's ConfigurationProfiles (passed to the
                // default lookup) and this group's ConfSets.
                var confGroup = await _dbcontext.ConfGroups.Where(cg => cg.Id == confGroupId).Include(cg => cg.Cluster).ThenInclude(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).Include(cg => cg.Cluster).ThenInclude(c => c.ConfigurationProfiles).Include(cg => cg.ConfSets).FirstOrDefaultAsync();
                if (confGroup == null)
                {
                    _logger.LogError($"ConfGroup with Id: {confGroupId} not Found.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: $"ConfGroup with Id: {confGroupId} not Found.");
                }
                _logger.LogDebug("Config Group found with Name: " + confGroup.Name);
                if (confGroup.Cluster == null)
                {
                    _logger.LogError("Cluster of Config Group " + confGroup.Name + " not found.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: "Cluster not Found.");
                }
                _logger.LogDebug("Cluster found with Name: " + confGroup.Cluster.Name);
                // The latest version is queried from the database across all groups of the
                // cluster: if another group last saved version 12 and this group's own last set is
                // 5, the new set becomes 13.
                var confSet = await _dbcontext.ConfSets.Where(cs => cs.ConfGroup.Cluster.Id == confGroup.Cluster.Id).OrderByDescending(cs => cs.Version).FirstOrDefaultAsync();
                if (confSet == null)
                {
                    _logger.LogError("latest ConfSet of Cluster " + confGroup.Cluster.Name + " not found.");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: "latest ConfSet of Cluster " + confGroup.Cluster.Name + " not found.");
                }
                _logger.LogDebug($"latest ConfSet in cluster has version: {confSet.Version}");
                var newConfSet = new ConfSet
                {
                    Notes = input.Notes,
                    ConfGroup = confGroup,
                    Version = confSet.Version + 1,
                };

                _logger.LogDebug($"adding new ConfSet with version: {confSet.Version + 1}");
                // The set is added before any attribute is created so CreateConfAttributeAsync can
                // link each attribute to newConfSet; nothing from this method is committed until
                // SaveChangesAsync at the end.
                await _dbcontext.ConfSets.AddAsync(newConfSet);

                // The default list decides which keys the new set can contain; a changed setting
                // whose key is absent from it is never written.
                var configAttributesListResponse = await _confSetService.GetDefaultConfAttributesAsync(confGroup.Cluster.TargetSoftwares, confGroup.Cluster.ConfigurationProfiles);
                if (configAttributesListResponse.Success == false)
                {
                    _logger.LogError("could not get the default Config Attribute list for the targetSoftware: {targetSoftwaresNames}", string.Join(", ", confGroup.Cluster.TargetSoftwares.Select(x => x.Name)));
                    _logger.LogError(configAttributesListResponse.Description);
                    return new ServiceResponse<bool>(success: false, statusCode: configAttributesListResponse.StatusCode, description: "could not get the default Config Attribute list for the targetSoftware: " + string.Join(",", confGroup.Cluster.TargetSoftwares.Select(x => x.Name)) + ", Description: " + configAttributesListResponse.Description);
                }

                _logger.LogDebug("creating the list of updated config attributes");
                var updatedConfigAttributesList = new List<(string, string)>();
                // Each top-level JSON property becomes a (key, text) pair; JsonElement.ToString
                // gives string values without quotes and other kinds as their JSON text, so
                // {"port": 80, "mode": "fast"} yields ("port","80") and ("mode","fast").
                // EnumerateObject throws when the input is not a JSON object, which the outer
                // catch reports as BackendError.
                foreach (JsonProperty property in input.ChangedTargetSoftwaresSettings.EnumerateObject())
                {
                    _logger.LogDebug("adding attributes {Name} with value: {Value}", property.Name, property.Value);
                    updatedConfigAttributesList.Add((property.Name, property.Value.ToString()));
                }

                _logger.LogDebug("linking the Config attributes with ConfSet");
                // For the Default group every default key is written, taking the changed value
                // when one exists; for any other group only keys present in both lists are
                // written. With defaults a=1, b=2 and changes b=5, c=9, Default's new set gets a=1
                // and b=5, a custom group's gets only b=5, and c is dropped in both cases.
                foreach(ConfAttribute attr in configAttributesListResponse.Data)
                {
                    _logger.LogDebug("working on attribute {Key}", attr.Key);
                    // check if we will update the attribute in the updatedConfigAttributesList or not
                    var updatedAttr = updatedConfigAttributesList.Where(x => x.Item1 == attr.Key).FirstOrDefault();

                    // if it is in the Default config group, add it to the Default config group
                    if (confGroup.Name == "Default")
                    {
                        // The list holds value tuples, so FirstOrDefault returns (null, null) when
                        // no key matches and a non-null Item1 is the "found" test. Keys match
                        // case-sensitively, and when the changes repeat a key the first pair wins.
                        if (updatedAttr.Item1 != null)
                        {
                            // The changed value keeps the ConfigurationProfile id of the default
                            // it matched, so it stays bound to that default's profile.
                            var newConfAttributeResponse = await _confAttributeService.CreateConfAttributeAsync(updatedAttr.Item1, updatedAttr.Item2, attr.ConfigurationProfile.Id, newConfSet);
                            if (!newConfAttributeResponse.Success)
                            {
                                // The attribute service's own status and description are passed
                                // through unchanged, and the save at the end is skipped.
                                return new ServiceResponse<bool>(success: false, statusCode: newConfAttributeResponse.StatusCode, description: newConfAttributeResponse.Description);
                            }
                            // Logged values are cut to their first 20 characters followed by
                            // "...": a 35-character value logs as 20 characters plus "...", while
                            // a 12-character one logs in full.
                            _logger.LogDebug("added new Config attribute to the Default Config Group from the updated list with key {Key}, value: {Value}", updatedAttr.Item1, updatedAttr.Item2.Substring(0, int.Min(20, updatedAttr.Item2.Length)) + (updatedAttr.Item2.Length > 20 ? "..." : ""));
						}
                        else
                        {
							// With no change for this key, the Default group's new set copies the
							// default value, so that set ends up holding every default key with
							// the overrides applied.
							var newConfAttributeResponse = await _confAttributeService.CreateConfAttributeAsync(attr.Key, attr.Value, attr.ConfigurationProfile.Id, newConfSet);
							if (!newConfAttributeResponse.Success)
							{
								return new ServiceResponse<bool>(success: false, statusCode: newConfAttributeResponse.StatusCode, description: newConfAttributeResponse.Description);
							}
							_logger.LogDebug("added new Config attribute to the Default Config Group from the default list with key {Key}, value: {Value}", attr.Key, attr.Value.Substring(0, int.Min(20, attr.Value.Length)) + (attr.Value.Length > 20 ? "..." : ""));
						}
                    }

                    // else if it is in the target config group, add it to the target config group
                    else if (updatedAttr.Item1 != null)
                    {
                        // A custom group's set receives only the overridden keys that the default
                        // list also knows.
                        var newConfAttributeResponse = await _confAttributeService.CreateConfAttributeAsync(updatedAttr.Item1, updatedAttr.Item2, attr.ConfigurationProfile.Id, newConfSet);
                        if (!newConfAttributeResponse.Success)
                        {
                            return new ServiceResponse<bool>(success: false, statusCode: newConfAttributeResponse.StatusCode, description: newConfAttributeResponse.Description);
                        }
                        _logger.LogDebug("added new Config attribute to custom Config Group \"{name}\" from the updated list with key {Key}, value: {Value}", confGroup.Name, updatedAttr.Item1, updatedAttr.Item2.Substring(0, int.Min(20, updatedAttr.Item2.Length)) + (updatedAttr.Item2.Length > 20 ? "..." : ""));
					}
                }
                // A change to Default flags every host in every group of the cluster; a change to
                // any other group flags only that group's own hosts.
                if (confGroup.Name == "Default")
                {
                    var hostsList = confGroup.Cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
					_logger.LogDebug("setting NeedsConfigUpdate flag on all cluster hosts since change is in the Default Config Group: {fqdns}", string.Join(", ", hostsList.Select(x => x.FQDN)));
					hostsList.ForEach(host => {
                        // Attach followed by IsModified = true marks the NeedsConfigUpdate column
                        // as changed, so the save writes it for each host in the list.
                        _dbcontext.Attach(host);
                        host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    });
                }
                else
                {
                    _logger.LogDebug("setting NeedsConfigUpdate flag on Config Group {confGroupName} hosts: {fqdns}", confGroup.Name, string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
					confGroup.Hosts.ToList().ForEach(host => {
						_dbcontext.Attach(host);
						host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
					});
				}

                _logger.LogDebug("saving all changed to database");
				// A single save commits the new set, its attributes and all host flags together.
				await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateConfGroupSettingsAsync successfully.");
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception e)
            {
                _logger.LogError("Error in UpdateConfGroupSettingsAsync: " + e.Message);
				_logger.LogDebug(e.ToString());
				return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, description: "Unexpected error encountered while updating config group settings.");
            }
        }

        /// <summary>
        /// Reverts a group by creating a new ConfSet with the next cluster-wide version that copies
        /// the non-inherited attributes of input.ConfSetId, then flags hosts as the update does.
        /// The older sets are left untouched, so the version history only grows.
        /// </summary>
        public async Task<ServiceResponse<bool>> RevertConfGroupSettingsToConfSetAsync(long confGroupId, RevertConfGroupSettingInputDto input)
        {
            try
            {
                _logger.LogDebug($"Running RevertConfGroupSettingsToConfSetAsync with confGroupId: {confGroupId} input.confSetId: {input.ConfSetId}");
                // Includes load the cluster's groups with their hosts for flagging and this
                // group's ConfSets.
                var confGroup = await _dbcontext.ConfGroups.Where(cg => cg.Id == confGroupId).Include(cg => cg.Cluster).ThenInclude(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).Include(cg => cg.ConfSets).FirstOrDefaultAsync();
                if (confGroup == null)
                {
                    _logger.LogError($"Config Group with id: {confGroupId} not found");
					return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: $"Config Group with id: {confGroupId} not found");
                }
                _logger.LogDebug("Config Group found with Name: " + confGroup.Name);
                if (confGroup.Cluster == null)
                {
                    _logger.LogError("Config Group " + confGroup.Name + " Cluster not found");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: "Config Group " + confGroup.Name + " Cluster not found");
                }
				_logger.LogDebug("Cluster found with Name: " + confGroup.Cluster.Name);
				// Same cluster-wide rule as the update: the new set's version is one above the
				// highest version in any group of the cluster.
				var latestConfSet = await _dbcontext.ConfSets.Where(cs => cs.ConfGroup.Cluster.Id == confGroup.Cluster.Id).OrderByDescending(cs => cs.Version).FirstOrDefaultAsync();
                if (latestConfSet == null)
                {
                    _logger.LogError("Cluster " + confGroup.Cluster.Name + " latest ConfSet not found");
                    return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: "Cluster " + confGroup.Cluster.Name + " latest ConfSet not found");
                }
                _logger.LogDebug($"Cluster {confGroup.Cluster.Name} latest ConfSet found with version: {latestConfSet.Version}");

                var newConfSet = new ConfSet
                {
                    Notes = input.Notes,
                    ConfGroup = confGroup,
                    Version = latestConfSet.Version + 1,
                };

                _logger.LogDebug($"adding new ConfSet with version: {latestConfSet.Version + 1}");
                await _dbcontext.ConfSets.AddAsync(newConfSet);

                _logger.LogDebug($"getting the config attributes of the confSet {input.ConfSetId} we want to revert to");
                // The attributes to restore come from the set named by input.ConfSetId, and each
                // is recreated on the new set rather than reusing the old rows.
                var response = await _confSetService.GetNoneInheritedConfAttributesAsync(input.ConfSetId);
                // Both the success flag and an Ok status are required; a response marked
                // successful but carrying another status still aborts, returning that status.
                if (!response.Success || response.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError($"Could not get the config attributes of ConfSet with Id: {input.ConfSetId}");
                    _logger.LogError(response.Description);
                    return new ServiceResponse<bool>(success: false, statusCode: response.StatusCode, description: response.Description);
                }
                _logger.LogDebug("creating the config attributes");
                foreach (var attr in response.Data)
                {
                    _logger.LogDebug("creating config attribute with Key " + attr.Key + " ,Value: " + attr.Value);
                    // Each copy keeps the source attribute's key, value and ConfigurationProfile
                    // id and is linked to newConfSet; the first failed creation aborts before the
                    // save.
                    var responseAttr = await _confAttributeService.CreateConfAttributeAsync(attr.Key, attr.Value, attr.ConfigurationProfile.Id, newConfSet);
					if (!responseAttr.Success)
                    {
						return new ServiceResponse<bool>(success: false, statusCode: responseAttr.StatusCode, description: responseAttr.Description);
					}
                }

                // Same scope as the update: a revert of Default flags every host in the cluster,
                // any other group only its own hosts.
                if (confGroup.Name == "Default")
                {
					var hostsList = confGroup.Cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
					_logger.LogDebug("setting NeedsConfigUpdate flag on all cluster hosts since change is in the Default Config Group: {Fqdns}", string.Join(", ", hostsList.Select(x => x.FQDN)));
					hostsList.ForEach(host => { 
                        _dbcontext.Attach(host);
                        host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    });
				}
                else
                {
					_logger.LogDebug("setting NeedsConfigUpdate flag on Config Group {ConfGroupName} hosts: {Fqdns}", confGroup.Name, string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
					confGroup.Hosts.ToList().ForEach(host => {
                        _dbcontext.Attach(host);
                        host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    });
				}

                _logger.LogDebug("saving all changes to database");
                // One save commits the new set, the copied attributes and the host flags together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting RevertConfGroupSettingsToConfSetAsync successfully.");
				return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
			}
            catch (Exception e)
            {
				_logger.LogError("Error in RevertConfGroupSettingsToConfSetAsync: " + e.Message);
				_logger.LogDebug(e.ToString());
				return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, description: "Unexpected error encountered while updating config group settings.");
			}
        }

        /// <summary>
        /// Moves the listed hosts into the group input.confGroupId and flags them for a config
        /// update. Every FQDN must already belong to that group's cluster, otherwise NotFound is
        /// returned before any host is changed.
        /// </summary>
        public async Task<ServiceResponse<bool>> MoveHostsToConfGroup(MoveHostsToConfGroupInputDto input)
        {
            try
            {
                _logger.LogDebug("Running MoveHostsToConfGroup with confGroupId: {confGroupId} ,hosts: {fqdns}", input.confGroupId, string.Join(", ", input.Hosts.Select(x => x.FQDN)));
				// get the target conf group
				var confGroup = await _dbcontext.ConfGroups.Where(cg => cg.Id == input.confGroupId).Include(cg => cg.Cluster).FirstOrDefaultAsync();
				if (confGroup == null)
				{
					_logger.LogError($"Config Group with id: {input.confGroupId} not found");
					return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: $"Config Group with id: {input.confGroupId} not found");
				}

				// verify all the hosts exist in the same cluster
				_logger.LogDebug("verifying all hosts exist in the same cluster");
				// The cluster is reloaded with all of its groups and their hosts so membership can
				// be checked against every host in it, whatever group it is in now.
				var cluster = await _dbcontext.Clusters.Where(c => c.Id == confGroup.Cluster.Id).Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).FirstOrDefaultAsync();
                var inputHostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var clusterHostsFqdns = cluster.ConfGroups.SelectMany(cg => cg.Hosts).Select(h => h.FQDN).ToList();
                // FQDNs are compared as exact, case-sensitive strings, and the first one not found
                // in the cluster ends the call.
                foreach (var fqdn in inputHostsFQDNs)
                {
                    if (!clusterHostsFqdns.Contains(fqdn))
                    {
						_logger.LogError("host " + fqdn + " not found in Cluster: " + cluster.Name);
						return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.NotFound, description: "host " + fqdn + " not found in Cluster: " + cluster.Name);
					}
				}

                // get the host db objects from the cluster
                var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).Where(h => inputHostsFQDNs.Contains(h.FQDN)).ToList();

                // assign them to the conf group
                _logger.LogDebug("reassigning hosts: {fqdns} to the target Config Group: {confGroupName}", string.Join(", ", hosts.Select(x => x.FQDN)), confGroup.Name);
                // hosts holds the cluster's host entities whose FQDN appears in the input, so an
                // FQDN listed twice in the input still selects its host only once.
                foreach (var host in hosts)
                {
                    _dbcontext.Attach(host);
                    host.ConfGroup = confGroup;
                    // Marking the reference as modified makes the save write the host's new group
                    // link, alongside the NeedsConfigUpdate flag set next.
                    _dbcontext.Entry(host).Reference(x => x.ConfGroup).IsModified = true;
                    host.NeedsConfigUpdate = true;
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
				}

                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting MoveHostsToConfGroup successfully.");
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
            }
            catch (Exception e)
			{
				_logger.LogError("Error in MoveHostsToConfGroup: " + e.Message);
				_logger.LogDebug(e.ToString());
				return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError, description: "Unexpected error encountered while moving hosts to config group.");
			}
        }

        /// <summary>
        /// Renders a group's settings as JSON and also returns the attribute list used. A positive
        /// confGroupId reads the stored group's latest set; zero or a negative id means a cluster
        /// being set up, so defaults for input's target softwares are merged with the user's custom
        /// settings. Host entries from hosts are added under "hostSpecificSettings" in both cases.
        /// </summary>
        public async Task<ServiceResponse<(string, List<ConfAttribute>)>> GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(long confGroupId, ICollection<HostInputDto> hosts, NewClusterInputDto input = null)
        {
            try
			{
                _logger.LogDebug("Running GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync with confGroupId: {confGroupId} hosts: {fqdns} , input: {input}", confGroupId, string.Join(", ", hosts.Select(x => x.FQDN)), input);
                List<ConfAttribute> confAttrsList = new();
                // if the confgroup is already stored in the database and is not in clusterSetup step, we need to get the settings of the confgroup stored in the database not the default settings
                if (confGroupId > 0)
                {
					// The cluster and its groups are included with the group; the attribute lookup
					// below needs only the group's ConfSets.
					var confGroup = await _dbcontext.ConfGroups.Where(cg => cg.Id == confGroupId).Include(cg => cg.Cluster).ThenInclude(c => c.ConfGroups).Include(cg => cg.ConfSets).FirstOrDefaultAsync();
                    
					if (confGroup == null)
					{
						_logger.LogError($"ConfGroup with Id: {confGroupId} not found");
						return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.NotFound, $"ConfGroup with Id: {confGroupId} not found");
					}
					_logger.LogDebug("Config Group found with Name: " + confGroup.Name);

					// Unlike the write methods, this picks the highest version among this group's
					// own sets: with group sets 2 and 9 and a cluster maximum of 12, set 9 is
					// used.
					var latestConfSet = confGroup.ConfSets.OrderBy(cs => cs.Version).LastOrDefault();
					if (latestConfSet == null)
					{
						_logger.LogError($"latest ConfSet for ConfGroup with Id: {confGroupId} not found");
						return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.NotFound, $"latest ConfSet for ConfGroup with Id: {confGroupId} not found");
					}
					_logger.LogDebug($"ConfSet found with version: {latestConfSet.Version}");

					// The inherited view of that set is requested, and Item1 of the returned pair
					// becomes the attribute list to render.
					var configAttributesListResponse = await _confSetService.GetInheritedConfAttributesAsync(latestConfSet.Id);
                    _logger.LogDebug($"getting Config Attributes of ConfSet with Id: {latestConfSet.Id} and version: {latestConfSet.Version}");
                    if (!configAttributesListResponse.Success || configAttributesListResponse.StatusCode != ResponseStatus.Ok)
                    {
                        _logger.LogError($"Could not get the Config attributes of ConfSet with Id: {latestConfSet.Id} and version: {latestConfSet.Version}");
                        _logger.LogError(configAttributesListResponse.Description);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, configAttributesListResponse.StatusCode, configAttributesListResponse.Description);
                    }
                    confAttrsList = configAttributesListResponse.Data.Item1;
					_logger.LogDebug($"got {confAttrsList.Count} Config Attribute");
				}

                // else we are going to setup a new config group from the UI (cluster setup), we need to get the default settings
                else
                {
					_logger.LogDebug($"Config Group Id is {confGroupId} so we are setting a new Config Group (new Cluster Setup)");
					_logger.LogDebug("Getting Default Config Attributes for TargetSoftwares: {targetSoftwaresNames}", string.Join(", ", input.TargetSoftwares.Select(x => x.Name)));

					// Defaults are resolved from the target softwares and settings carried in
					// input, since no stored group exists yet in this branch.
					var configAttributesListResponse = await _confAttributeService.GetDefaultSettingsAsync(input.TargetSoftwares, input.TargetSoftwareSettings);
					if (!configAttributesListResponse.Success)
					{
						_logger.LogError("Could not get the Default Config Attributes for TargetSoftwares: {TargetSoftwaresNames}", string.Join(", ", input.TargetSoftwares.Select(x => x.Name)));
						_logger.LogError(configAttributesListResponse.Description);
						return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, configAttributesListResponse.Description);
					}

					_logger.LogDebug("merging the default settings with the custom settings");
					var settingsFromUser = new Dictionary<string, string>();
					try
					{
						_logger.LogDebug("converting TargetSoftwareSettings custom settings json input to dictionary");
						// A null or empty TargetSoftwareSettings leaves settingsFromUser empty, so
						// every default is used as is.
						if (input.TargetSoftwareSettings == null || input.TargetSoftwareSettings.Count == 0)
						{
							_logger.LogDebug("no TargetSoftware custom settings is set, we are using the default settings only.");
						}
						else
						{
							foreach (var softwareSetting in input.TargetSoftwareSettings)
							{
								foreach (KeyValuePair<string,string> kvp in softwareSetting.CustomSettings)
								{
                                    _logger.LogDebug("adding Key: {Key} , Value: {Value}", kvp.Key, (kvp.Value.ToString().Length > 20 ? kvp.Value.ToString().Substring(0, 20) + "..." : kvp.Value.ToString()));
									// TryAdd keeps the first value for a key across all softwares:
									// if one software sets "level" to "3" and a later one sets it
									// to "5", "3" is kept and a warning is logged.
									if (!settingsFromUser.TryAdd(kvp.Key, kvp.Value.ToString()))
									{
										_logger.LogWarning("duplicate custom setting Key: {Key} ignored, keeping the first value.", kvp.Key);
									}
								}
							}
						}
					}
					catch (System.Exception e)
					{
                        // An error while reading custom settings is only logged; the merge
                        // continues with whatever pairs were gathered before the failure.
                        _logger.LogError("Error while iterating over input.TargetSoftwareSettings: " + e.Message);
						_logger.LogDebug(e.ToString());
					}

					var config = new List<ConfAttribute>();
                    _logger.LogDebug("merge the default settings with the custom settings (if any), with custom settings taking precedent");
					// A custom value replaces only Value and keeps the default's Key, Type and
					// ConfigurationProfile; a key without an override adds the default object
					// itself, so the merged list follows the order and length of the default list.
					foreach (var defaultSetting in configAttributesListResponse.Data)
					{
						_logger.LogDebug("working on Key: " + defaultSetting.Key);
						if (settingsFromUser.ContainsKey(defaultSetting.Key))
						{
                            _logger.LogDebug("Key: " + defaultSetting.Key + " is set in custom settings.");
							_logger.LogDebug($"using Key: {defaultSetting.Key} custom settings value: {settingsFromUser[defaultSetting.Key].Substring(0, Math.Min(20, settingsFromUser[defaultSetting.Key].Length))}{(settingsFromUser[defaultSetting.Key].Length > 20 ? "..." : "")}");
							config.Add(new ConfAttribute
							{
								Key = defaultSetting.Key,
                                Type = defaultSetting.Type,
								Value = settingsFromUser[defaultSetting.Key],
                                ConfigurationProfile = defaultSetting.ConfigurationProfile
							});
						}
						else
						{
							_logger.LogDebug("Key: " + defaultSetting.Key + " is NOT set in custom settings.");
							_logger.LogDebug($"using Key: {defaultSetting.Key} default value: {defaultSetting.Value.Substring(0, Math.Min(20, defaultSetting.Value.Length))}{(defaultSetting.Value.Length > 20 ? "..." : "")}");
							config.Add(defaultSetting);
						}
					}
                    confAttrsList = config;
					_logger.LogDebug($"got {confAttrsList.Count} Config Attribute");

                    // report ignored custom settings
                    var targetSoftwareDefaultSettingsKeysList = configAttributesListResponse.Data.Select(x => x.Key).ToList();
                    // Keys present only in the custom settings are never rendered; they are only
                    // reported, e.g. a custom "colour" with no matching default key is listed in
                    // the warning.
                    var ignoredCustomSettings = settingsFromUser.Select(x => x.Key).Where(s => !targetSoftwareDefaultSettingsKeysList.Contains(s)).ToList();
                    if (ignoredCustomSettings.Any())
                    {
						_logger.LogWarning("Custom settings with Keys: {keys} where ignored since they do not have a reference in the database.", string.Join(",", ignoredCustomSettings));
                    }
				}

                // create the json object that holds these config attribute, this is very important piece of the code since it determine the format of the final json object 
                _logger.LogDebug("start serializing data to json");
				// ExpandoObject is used through IDictionary so each attribute key becomes a
				// top-level JSON property; assignment by indexer means a later attribute with the
				// same key overwrites the earlier one.
				IDictionary<string, object> confSettings = new ExpandoObject();
                _logger.LogDebug("iterating over Config Attributes list");
                foreach (ConfAttribute attr in confAttrsList)
				{
                    _logger.LogDebug($"iterating over Config Attribute with Key: {attr.Key} of type: {attr.Type}");
                    // string attribute
                    if (attr.Type == ConfAttributeType.String)
					{
                        // handle config attribute that is marked as template by writing its contents to a temporary file
                        if (attr.IsTemplate)
                        {
                            _logger.LogDebug("Config attribute isTemplate flag is set, converting the content into a local temporary file");
                            try
                            {
								// Template content is written to a new temporary file and the JSON
								// gets that file's path instead of the content. The writer is
								// disposed before the path is stored, which flushes the content,
								// and the stream is released when the try block ends.
								string tempFilePath = System.IO.Path.GetTempFileName();
								using FileStream fs = File.Create(tempFilePath);
								StreamWriter fileWriter = new(fs);
								await fileWriter.WriteAsync(attr.Value);
								await fileWriter.DisposeAsync();
                                confSettings[attr.Key] = tempFilePath;
								_logger.LogDebug("temporary file path is: {Path}", tempFilePath);
							}
                            catch (Exception e)
                            {
								_logger.LogError("Error while writing temporary file: " + e.Message);
                                _logger.LogDebug(e.ToString());
								// A file error fails the whole call, so no JSON is returned with a
								// partial set of template paths.
								return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, "Unexpected error encountered while writing temporary file.");
							}
						}
                        else
                        {
							confSettings[attr.Key] = attr.Value;
						}
					}
                    // boolean attribute
                    else if (attr.Type == ConfAttributeType.Boolean)
					{
                        // Boolean values are trimmed and lowercased first, so " Yes ", "ON" and
                        // "true" give true; any other text, including "1" or an empty string,
                        // gives false.
                        var value = attr.Value.Trim().ToLower();
                        if (value == "true" || value == "yes" || value == "on")
                        {
							confSettings[attr.Key] = true;
						}
                        else
                        {
							confSettings[attr.Key] = false;
						}
					}
                    // if it is anything else, log error
                    else
                    {
						// Any type other than String or Boolean fails the whole render and names
						// the offending key and type.
						_logger.LogError($"Unknown config attribute type {attr.Type} for attribute with key: {attr.Key}");
						return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, $"Unknown config attribute type {attr.Type} for attribute with key: {attr.Key}");
					}
				}
                _logger.LogDebug("adding host-specific settings.");
                // The host entry is added after all attributes, so it replaces any attribute whose
                // key is also "hostSpecificSettings".
                confSettings["hostSpecificSettings"] = GetHostSpecificSettings(hosts);
				_logger.LogDebug("finally serialize the dynamic object");
				var options = new JsonSerializerOptions
				{
                    WriteIndented = false,
					Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
				};
				// The result is one flat object, for example
				// {"log_level":"info","enabled":true,"hostSpecificSettings":{...}}, with the
				// per-host objects keyed by FQDN under the last key.
				string JsonFormatedConf = JsonSerializer.Serialize(confSettings, options);

                _logger.LogDebug("Exiting GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync successfully.");
                return new ServiceResponse<(string, List<ConfAttribute>)>(success: true, statusCode: ResponseStatus.Ok, data: (JsonFormatedConf, confAttrsList));

            }
            catch (Exception e)
			{
                _logger.LogError("Error in GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync: " + e.Message);
                _logger.LogDebug(e.ToString());
				return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving ConfGroup software settings.");
			}
		}

        /// <summary>
        /// this function is used to get the host-specific settings ready to be deployed in the ansible playbook inventory file, it takes a list of hosts and return a dictionary with the fqdn as key and the host-specific settings as value
        /// </summary>
        /// <param name="hosts">list of hosts </param>
        /// <returns>dictionary with the key as the host fqdn and value as host-specific settings dto</returns>
        private Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto> GetHostSpecificSettings(ICollection<HostInputDto> hosts)
        {
            try
            {
                _logger.LogDebug("Running GetHostSpecificSettings with hosts: {fqdns}", string.Join(", ", hosts.Select(x => x.FQDN)));
				_logger.LogTraceIfDebugBuild("hosts: {hosts}", System.Text.Json.JsonSerializer.Serialize(hosts));
                _logger.LogDebug("creating host-specific settings.");
				// go over all the hosts and add the host-specific settings to the inventory
				var hostSpecificSettingsDict = new Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto>();
                // Entries are keyed by FQDN and the first host with a given FQDN wins; later
                // duplicates are logged and skipped.
                foreach (var host in hosts)
                {
                    if (!hostSpecificSettingsDict.ContainsKey(host.FQDN))
                    {
                        hostSpecificSettingsDict.Add(host.FQDN, new AnsiblePlaybookHostSpecificSettingsInputDto
                        {
                            FQDN = host.FQDN,
                            ApiKey = host.ApiKey,
                            InterfacesToMonitor = host?.InterfacesToMonitor?.Where(i => i.IsMonitored).Select(i => i.Name).ToList()
                        });
                    }
                    else
                    {
						_logger.LogError("duplicate hosts found, will be ignored, host: " + host.FQDN);
                    }
				}

                return hostSpecificSettingsDict;
			}
            catch (Exception e)
            {
                _logger.LogError("Error in GetHostSpecificSettings: " + e.Message);
                _logger.LogError(e.ToString());
                // A failure yields null rather than a response object;
                // GetHostSpecificSettingsAsJson checks for that and turns it into BackendError.
                return null;
            }

		}

        /// <summary>
        /// Produces only the host part of the rendered settings, for hosts given as entities rather
        /// than input DTOs.
        /// </summary>
        public ServiceResponse<string> GetHostSpecificSettingsAsJson(ICollection<Host> hosts)
        {
			try
			{
				_logger.LogDebug("Running GetHostSpecificSettingsAsJson with hosts: {fqdns}", string.Join(", ", hosts.Select(x => x.FQDN)));
                var options = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // convert hosts to hostDtoInput
                ICollection<HostInputDto> hostsInputDto = new List<HostInputDto>();
				// Each entity is mapped to a HostInputDto that copies every interface with its
				// IsMonitored flag, so the helper applies the same monitored-only filter as on the
				// render path.
				foreach (var host in hosts)
				{
					hostsInputDto.Add(new HostInputDto
					{
						FQDN = host.FQDN,
						ApiKey = host.ApiKey,
						InterfacesToMonitor = host.InterfacesToMonitor.Select(i => new HostInterfaceInputDto { Name = i.Name, IsMonitored = i.IsMonitored }).ToList()
					});
				}

				_logger.LogDebug("getting host settings into the appropriate json format.");
				var hostSpecificSettings = GetHostSpecificSettings(hostsInputDto);
				if (hostSpecificSettings == null)
				{
					_logger.LogError("Error in GetHostSpecificSettingsAsJson: hostSpecificSettings is null");
					return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving host-specific settings, message: hostSpecificSettings is null");
				}
				_logger.LogDebug("serializing host settings into json.");
				string serializedConf = System.Text.Json.JsonSerializer.Serialize(hostSpecificSettings, options);
                _logger.LogDebug("Wrapping host settings json into a json object with key \"hostSpecificSettings\".");
                // The object is wrapped by string concatenation under the key
                // "hostSpecificSettings", giving the same shape as that entry in the full settings
                // JSON, e.g. {"hostSpecificSettings":{...}}.
                serializedConf = "{\"hostSpecificSettings\":" + serializedConf + "}";
				return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: serializedConf);
			}
			catch (Exception e)
			{
				_logger.LogError("Error in GetHostSpecificSettingsAsJson: " + e.Message);
				_logger.LogError(e.ToString());
                // Unlike the other catch blocks in this class, the exception message is also
                // placed in the returned description.
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving host-specific settings, message: " + e.Message);
			}
		}
	}
}
