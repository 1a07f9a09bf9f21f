using System;
using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ConfGroupService;

public partial class ConfGroupService : IConfGroupService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IConfSetService _confSetService;
    private readonly IConfAttributeService _confAttributeService;
    private readonly IUserService _userService;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<ConfGroupService> _logger;

    /// <summary>
    /// Change Configuration Profile for the provided Config Group
    /// </summary>
    /// <param name="confGroups">ConfGroups to change Configuration Profile for (Should ALL be of the same Cluster)</param>
    /// <param name="oldConfigurationProfile">Old Configuration Profile</param>
    /// <param name="newConfigurationProfile">New Configuration Profile</param>
    /// <param name="targetSoftware">Target Software of the Configuration Profile</param>
    /// <returns>Service Response with true if successful, false otherwise</returns>
    public async Task<ServiceResponse<bool>> ChangeConfGroupsConfigurationProfileAsync(
        ICollection<ConfGroup> confGroups, ConfigurationProfile oldConfigurationProfile,
        ConfigurationProfile newConfigurationProfile, string targetSoftware, bool saveChangesToDb, string? notes = null)
    {
        try
        {
            _logger.LogDebug(
                "Running ChangeConfGroupConfigurationProfileAsync with ConfGroups: {ConfGroupId}, configurationProfile: {ProfileName} (id: {ProfileId}), targetSoftware: {TargetSoftware}, notes: {Notes}",
                string.Join(",", confGroups), newConfigurationProfile.Name,
                newConfigurationProfile.Id, targetSoftware, notes);
            // Validate inputs
            if (confGroups == null || confGroups.Count == 0)
            {
                _logger.LogDebug("No Config Groups provided to change configuration profile for");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "No Configuration Groups provided.");
            }

            var cluster = confGroups.First().Cluster;
            // Verify all conf groups belong to the same cluster
            if (confGroups.Any(cg => cg.Cluster.Id != cluster.Id))
            {
                _logger.LogDebug("ConfGroups belong to different clusters, cannot change configuration profile");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    "All Configuration Groups must belong to the same Cluster.");
            }

            // Get latest Conf Set in the Cluster to determine the new version number
            // This is to make sure we are changing the configuration profile to the latest version of the cluster
            var latestConfSetInCluster = await _dbcontext.ConfSets.Where(cs => cs.ConfGroup.Cluster.Id == cluster.Id).OrderByDescending(cs => cs.Version)
                .FirstOrDefaultAsync();

            if (latestConfSetInCluster == null)
            {
                _logger.LogError("Latest ConfSet of Cluster {ClusterName} not found", cluster.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    "Latest Configuration Version of Cluster " + cluster.Name + " not found.");
            }

            _logger.LogDebug("Latest ConfSet in cluster has version: {Version}",
                latestConfSetInCluster.Version);

            // Get logged in user details
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();

            var newConfSetVersion = latestConfSetInCluster.Version; // Start with the latest cluster version

            // Process each ConfGroup
            foreach (var confGroup in confGroups)
            {
                // Create new ConfSet first
                ConfSet newConfSet = new ConfSet
                {
                    Notes = notes ??
                            $"Configuration profile changed to \"{newConfigurationProfile.Name}\" for {targetSoftware}",
                    ConfGroup = confGroup,
                    CreatedBy = loggedInUser.Data.UserName,
                    CreatedAt = _dateTimeProvider.UtcNow,
                };

                // Keep track of the new attributes to add
                List<ConfAttribute> newConfAttributesToAdd = new();
                List<ConfAttribute> confAttributesToRemove = new();

                // Check if ConfGroup is Default Config Group
                if (confGroup.Name == "Default")
                {
                    // Get Latest Inherited ConfAttributes of the Default Config Group with host specific settings
                    var latestDefaultInheritedAttrsResponse =
                        await GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(confGroup.Id,
                            new List<HostInputDto>(), null,
                            new List<ConfigurationProfile>(1){newConfigurationProfile}, new List<ConfigurationProfile>(1){oldConfigurationProfile});

                    if (!latestDefaultInheritedAttrsResponse.Success)
                    {
                        _logger.LogDebug(
                            "Failed to get latest ConfAttributes for Config Group {ConfigGroupName}: {Description}",
                            confGroup.Name, latestDefaultInheritedAttrsResponse.ErrorSummary);
                        return new ServiceResponse<bool>(false, latestDefaultInheritedAttrsResponse.StatusCode,
                            "Failed to get latest configuration settings for Configuration Group " + confGroup.Name +
                            ": " + latestDefaultInheritedAttrsResponse.ErrorSummary);
                    }

                    // For Default Config Group only, We want to preserve the existing custom config attributes and just change the default attributes to new profile defaults
                    // Find the ConfSet of the Config Group with max version, i.e last applied ConfSet for this ConfGroup
                    var latestConfSet = confGroup.ConfSets.OrderByDescending(cs => cs.Version).FirstOrDefault();
                    if (latestConfSet == null)
                    {
                        _logger.LogError(
                            "Current Configuration settings for Default Config Group not found, This should not happen and indicates data consistency issue, There might be a migration issue or a database corruption, please Contact support@vendor.example for assistance.");
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                            "Current Configuration Version for Default Configuration Group not found, This should not happen and indicates data consistency issue, There might be a migration issue or a database corruption, please Contact support@vendor.example for assistance.");
                    }

                    _logger.LogDebug(
                        "Creating ConfAttributes for Default Config Group with all settings from new configuration profile");
                    // Create all ConfAttributes For Default Config Group with new configuration profile
                    // Note: The Inherited ConfAttributes already contain all the new configuration profile settings (defaults and template as needed)
                    foreach (var attr in latestDefaultInheritedAttrsResponse.Data.Item2)
                    {
                        // Check if there is an existing custom config attribute with same key and type as the new attribute, this is a template option which is always kept in the default config group with default values and options that the user can modify
                        var existingAttr = latestConfSet.ConfAttributes.FirstOrDefault(a =>
                            a.Key == attr.Key && a.Type == attr.Type && a.Value != attr.Value && a.IsTemplate == false &&
                            a.ConfigurationProfile.TargetSoftware.ToLower() == targetSoftware.ToLower());

                        if (existingAttr != null)
                        {
                            newConfAttributesToAdd.Add(new ConfAttribute
                            {
                                Key = existingAttr.Key,
                                Value = existingAttr.Value,
                                ConfigurationProfile = newConfigurationProfile,
                            });
                            _logger.LogDebug(
                                "Preserved existing Config attribute for Default Config Group {ConfigGroupName} with key {Key}",
                                confGroup.Name, attr.Key);
                        }
                        else
                        {
                            newConfAttributesToAdd.Add(attr);
                            _logger.LogDebug(
                                "Prepared new Config attribute for Default Config Group {ConfigGroupName} with key {Key}",
                                confGroup.Name, attr.Key);
                        }
                    }
                }
                else
                {
                    // Get the latest conf set of the Config Group
                    var latestConfSetOfConfGroup = confGroup.ConfSets.OrderByDescending(cs => cs.Version).FirstOrDefault();
                    if(latestConfSetOfConfGroup == null)
                    {
                        _logger.LogDebug(
                            "Current ConfSet for Config Group {ConfigGroupName} not found, This should not happen and indicates data consistency issue, There might be a migration issue or a database corruption, please Contact support@vendor.example for assistance.",
                            confGroup.Name);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                            "Current Configuration Version for Configuration Group " + confGroup.Name +
                            " not found, This should not happen and indicates data consistency issue, There might be a migration issue or a database corruption, please Contact support@vendor.example for assistance.");
                    }

                    // Get current overridden ConfAttributes (overridden settings that have different values from Defaults)
                    _logger.LogDebug("Getting current overridden settings from custom Config Group");
                    var currentOverriddenAttrs = await _confSetService.GetNoneInheritedConfAttributesAsync(latestConfSetOfConfGroup.Id);

                    if (!currentOverriddenAttrs.Success)
                    {
                        _logger.LogDebug(
                            "Failed to get current overridden ConfAttributes for Config Group {ConfigGroupName}: {Description}",
                            confGroup.Name, currentOverriddenAttrs.ErrorSummary);
                        return new ServiceResponse<bool>(false, currentOverriddenAttrs.StatusCode,
                            "Failed to get current overridden configuration settings for Configuration Group " +
                            confGroup.Name + ": " + currentOverriddenAttrs.ErrorSummary);
                    }

                    // Get configuration profile default config attributes for the new configuration profile # targetsoftware
                    var newConfigurationProfileDefaultAttrs =
                        await _confAttributeService.GetDefaultConfAttributesForConfigurationProfileAsync(
                            newConfigurationProfile.Id);

                    if (!newConfigurationProfileDefaultAttrs.Success)
                    {
                        _logger.LogDebug(
                            "Failed to get default ConfAttributes for new configuration profile {ProfileName}: {Description}",
                            newConfigurationProfile.Name, newConfigurationProfileDefaultAttrs.ErrorSummary);
                        return new ServiceResponse<bool>(false, newConfigurationProfileDefaultAttrs.StatusCode,
                            "Failed to get default configuration settings for new configuration profile " +
                            newConfigurationProfile.Name + ": " + newConfigurationProfileDefaultAttrs.ErrorSummary);
                    }

                    // Construct new ConfAttributes with current overridden settings, but exclude those targeting new configuration profile (to avoid duplicates)
                    foreach (var attr in currentOverriddenAttrs.Data)
                    {
                        // Avoid copying settings to the new configuration profile (to avoid duplicates), as new configuration profile defaults will be added later
                        if (attr.ConfigurationProfile.TargetSoftware.ToLower() != targetSoftware.ToLower())
                        {
                            // This is a custom config attribute that targets a different configuration profile, we add it without changes as it is not affected by the configuration profile change
                            newConfAttributesToAdd.Add(new ConfAttribute()
                            {
                                Key = attr.Key,
                                Value = attr.Value,
                                ConfigurationProfile = attr.ConfigurationProfile
                            });
                            _logger.LogDebug(
                                "Prepared new Config attribute for custom Config Group {ConfigGroupName} with key {Key} as it belongs to a different configuration profile",
                                confGroup.Name, attr.Key);
                        }
                        else
                        {
                            // This is a custom config attribute that targets the old configuration profile, we need to check if it should be copied to the new configuration profile,

                            // Check if the attribute exists in the new configuration profile defaults
                            var newDefaultAttr = newConfigurationProfileDefaultAttrs.Data.FirstOrDefault(a => a.Key == attr.Key);
                            // 1- If the config attribute does not exist in the new confoguration profile, we do not need to copy it to the new configuration profile
                            if (newDefaultAttr == null)
                            {
                                _logger.LogDebug(
                                    "Skipping Config attribute with key {Key} from old profile {OldProfileName} as it does not exist in new profile {NewProfileName}",
                                    attr.Key, oldConfigurationProfile.Name, newConfigurationProfile.Name);
                                confAttributesToRemove.Add(new ConfAttribute()
                                {
                                    Key = attr.Key,
                                    Value = attr.Value,
                                    ConfigurationProfile = attr.ConfigurationProfile
                                });
                            }
                            // 2- If the config attribute has different type in the new configuration profile, we do not need to copy it to the new configuration profile
                            else if (newDefaultAttr.Type != attr.Type)
                            {
                                _logger.LogDebug(
                                    "Skipping Config attribute with key {Key} from old profile {OldProfileName} as its type is different in new profile {NewProfileName}",
                                    attr.Key, oldConfigurationProfile.Name, newConfigurationProfile.Name);
                                confAttributesToRemove.Add(new ConfAttribute()
                                {
                                    Key = attr.Key,
                                    Value = attr.Value,
                                    ConfigurationProfile = attr.ConfigurationProfile
                                });
                            }
                            // 3- If the config attribute has same value as the new configuration profile default, we do not need to copy it to the new configuration profile as it is the same
                            else if(newDefaultAttr.Value == attr.Value)
                            {
                                _logger.LogDebug(
                                    "Skipping Config attribute with key {Key} from old profile {OldProfileName} as its value is same as new profile default value {NewProfileName}",
                                    attr.Key, oldConfigurationProfile.Name, newConfigurationProfile.Name);
                                confAttributesToRemove.Add(new ConfAttribute()
                                {
                                    Key = attr.Key,
                                    Value = attr.Value,
                                    ConfigurationProfile = attr.ConfigurationProfile
                                });
                            }
                            // 4- If the config attribute is a template attribute, we do not need to copy it to the new configuration profile
                            else if (attr.IsTemplate)
                            {
                                _logger.LogDebug(
                                    "Skipping Config attribute with key {Key} from old profile {OldProfileName} as it is a template attribute in new profile {NewProfileName}",
                                    attr.Key, oldConfigurationProfile.Name, newConfigurationProfile.Name);
                                confAttributesToRemove.Add(new ConfAttribute()
                                {
                                    Key = attr.Key,
                                    Value = attr.Value,
                                    ConfigurationProfile = attr.ConfigurationProfile
                                });
                            }
                            // 5- Copy the custom config attribute to the new configuration profile with same key and value
                            else
                            {
                                newConfAttributesToAdd.Add(new ConfAttribute()
                                {
                                    Key = attr.Key,
                                    Value = attr.Value,
                                    ConfigurationProfile = newConfigurationProfile
                                });
                                _logger.LogDebug(
                                    "Prepared new Config attribute for custom Config Group {ConfigGroupName} with key {Key}",
                                    confGroup.Name, attr.Key);
                            }
                        }
                    }
                }

                // Add ConfSet and its config attributes into the db context, make sure id for the current conf set is the latest and not the conf group current conf set
                if (newConfAttributesToAdd.Count > 0 || confAttributesToRemove.Count > 0)
                {
                    // If there are changes, Increment the cluster-wide version
                    newConfSetVersion++;
                    newConfSet.Version = newConfSetVersion;
                    _logger.LogDebug("Adding new ConfSet with version: {Version}, newConfAttributesToAdd: {NewConfAttributesToAddCount}, confAttributesToRemove :{ConfAttributesToRemoveCount}", newConfSetVersion, newConfAttributesToAdd.Count, confAttributesToRemove.Count);

                    await _dbcontext.ConfSets.AddAsync(newConfSet);
                }

                if (newConfAttributesToAdd.Count > 0)
                {
                    // Create New Conf Attributes for the ConfGroup (Without saving)
                    foreach (var newAttr in newConfAttributesToAdd)
                    {
                        var createAttrResponse = await _confAttributeService.CreateConfAttributeAsync(
                            newAttr.Key, newAttr.Value,
                            newAttr.ConfigurationProfile.Id,
                            newConfSet, saveChangesToDb: false);
                        if (!createAttrResponse.Success)
                        {
                            _logger.LogError("Failed to create ConfAttribute for key {Key}: {Description}",
                                newAttr.Key,
                                createAttrResponse.ErrorSummary);
                            return new ServiceResponse<bool>(false, createAttrResponse.StatusCode,
                                "Failed to create configuration settings for key " + newAttr.Key + ": " +
                                createAttrResponse.ErrorSummary);
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("No new ConfAttributes to add for this configuration profile change");
                }
            }

            if (saveChangesToDb)
            {
                _logger.LogDebug("Saving all changes to database");
                await _dbcontext.SaveChangesAsync();
            }
            else
            {
                _logger.LogDebug("Changes not saved to database, saveChangesToDb is false");
            }

            _logger.LogDebug("Exiting ChangeConfGroupConfigurationProfileAsync successfully.");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ChangeConfGroupConfigurationProfileAsync: {Message}", e.Message);
            _logger.LogDebug($"{e}");
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while creating ConfSet for configuration profile change");
        }
    }

   /// <summary>
    /// Create ConfGroup
    /// </summary>
    /// <param name="input">ConfGroup name, description and Cluster Id</param>
    /// <returns>Service Response With Created ConfGroup</returns>
    public async Task<ServiceResponse<Models.ConfGroup>> CreateConfGroupAsync(CreateConfGroupInputDto input)
    {
        try
        {
            _logger.LogDebug("running CreateConfGroupAsync with ConfGroup: {Name}", input.Name);

            // Get Cluster
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == input.ClusterId)
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.ConfSets)
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            // Check that Cluster exists
            if (cluster == null)
            {
                _logger.LogError("Cluster with Id: {ClusterId} not found.", input.ClusterId);
                return new ServiceResponse<Models.ConfGroup>(false, ResponseStatus.NotFound,
                    $"Cluster with Id: {input.ClusterId} not found.");
            }

            _logger.LogDebug("Cluster is: {Name}", cluster.Name);

            // check there is no config group in the cluster with the same name
            var confGroupNames = cluster.ConfGroups.Select(cg => cg.Name.ToLower()).ToList();
            if (confGroupNames.Contains(input.Name.ToLower()))
            {
                _logger.LogWarning("Cluster already have a Config Group with the name \"{Name}\", please choose a different name.",
                    input.Name);
                return new ServiceResponse<Models.ConfGroup>(false, ResponseStatus.BadRequest,
                    $"Cluster already have a Config Group with the name \"{input.Name}\", please choose a different name.");
            }

            // Create new ConfGroup with the same cluster (assuming belong to the same cluster since this is a group)
            var newConfGroup = new Models.ConfGroup
            {
                Name = input.Name,
                Description = input.Description,
                Cluster = cluster
            };

            // Calculate latest Version for the new ConfGroup
            var latestConfSet = cluster.ConfGroups.SelectMany(cg => cg.ConfSets).OrderByDescending(cs => cs.Version)
                .FirstOrDefault();
            //new version starts with latest version in the Cluster
            _logger.LogDebug("latest Config Set version in the cluster is: {Version}", latestConfSet.Version);

            Models.ConfSet newConfSet = new Models.ConfSet
            {
                ConfGroup = newConfGroup,
                Notes = "Initial Configuration.",
                Version = latestConfSet.Version + 1,
                CreatedBy = (await _userService.GetLoggedInUserDetailsAsync()).Data.UserName,
                CreatedAt = _dateTimeProvider.UtcNow,
            };


            // Add ConfGroup and its new config set
            _logger.LogDebug("adding new Config Group: {Name}", newConfGroup.Name);
            await _dbcontext.ConfGroups.AddAsync(newConfGroup);
            _logger.LogDebug("adding new Empty ConfSet for this new Config Group with version: {Version}", latestConfSet.Version + 1);
            await _dbcontext.ConfSets.AddAsync(newConfSet);

            _logger.LogDebug("saving changes to database");
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting CreateConfGroupAsync successfully.");
            return new ServiceResponse<Models.ConfGroup>(true, ResponseStatus.Ok,
                new Models.ConfGroup
                {
                    Id = newConfGroup.Id,
                    Name = newConfGroup.Name,
                    Description = newConfGroup.Description
                });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in CreateConfGroupAsync: {Message}", e.Message);
            _logger.LogDebug($"{e}");
            return new ServiceResponse<Models.ConfGroup>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while creating new Config Group.");
        }
    }
}
