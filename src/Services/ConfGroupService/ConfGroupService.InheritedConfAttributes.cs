/*
 * Builds the JSON settings document for a config group and its hosts, and returns it together with
 * the attribute list it was built from. For an existing group (id above zero), it reads the
 * inherited attributes of the group's highest-version ConfSet. For id zero or below, it merges the
 * target softwares' default settings with the caller's custom values. Either list then goes
 * through ApplyConfigurationProfileModifications, after a check that no profile is both included
 * and excluded. Each attribute becomes a typed dictionary entry, host-specific settings are added
 * under one extra key, and the dictionary is serialized; failures come back as a failed
 * ServiceResponse.
 */
using Microsoft.AspNetCore.Mvc;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.ConfAttributeService;
using System.Dynamic;
using BrameRix.Dtos.HostDtos;
using System.Text.Json;

namespace BrameRix.Services.ConfGroupService
{
    public partial class ConfGroupService : IConfGroupService
    {
        /// <summary>
        /// Returns a tuple of the serialized settings JSON and the final attribute list. hosts is
        /// read only by the first log call and by GetHostSpecificSettings. input is read only when
        /// confGroupId is zero or below; there its TargetSoftwares and TargetSoftwareSettings drive
        /// the defaults and the overrides.
        /// </summary>
        public async Task<ServiceResponse<(string, List<ConfAttribute>)>> GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
            long confGroupId, 
            ICollection<HostInputDto> hosts, 
            NewClusterInputDto input = null,
            ICollection<ConfigurationProfile>? additionalConfigurationProfilesToInclude = null,
            ICollection<ConfigurationProfile>? configurationProfilesToExclude = null)
        {
            // Any exception not handled by the inner try blocks reaches the catch at the bottom
            // and becomes a BackendError response with a generic message.
            try
            {
                _logger .LogDebug("Running GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync with ConfGroupId: {ConfGroupId} Hosts: {Fqdns} , Input: {Input}, AdditionalProfiles: {AdditionalProfilesCount}, ExcludedProfiles: {ExcludedProfilesCount}", 
                    confGroupId, string.Join(", ", hosts.Select(x => x.FQDN)), input, additionalConfigurationProfilesToInclude?.Count ?? 0, configurationProfilesToExclude?.Count ?? 0);

                // CONFLICT CHECK: Validate no profiles are both included and excluded
                if (additionalConfigurationProfilesToInclude != null && configurationProfilesToExclude != null)
                {
                    // The conflict is judged by profile Id, not by object identity. Example:
                    // include Ids {3, 5} and exclude Ids {5, 7} intersect in {5}, so the call is
                    // refused with BadRequest naming profile 5.
                    var includedProfileIds = additionalConfigurationProfilesToInclude.Select(p => p.Id).ToHashSet();
                    var excludedProfileIds = configurationProfilesToExclude.Select(p => p.Id).ToHashSet();
                    var commonProfileIds = includedProfileIds.Intersect(excludedProfileIds).ToList();

                    if (commonProfileIds.Any())
                    {
                        // Names for the message come from the include list. A conflicting Id
                        // listed twice there appears twice in the message.
                        var conflictingProfiles = additionalConfigurationProfilesToInclude
                            .Where(p => commonProfileIds.Contains(p.Id))
                            .Select(p => $"{p.Name} (ID: {p.Id})")
                            .ToList();
                        
                        _logger.LogError("Configuration profile conflict: Profiles cannot be both included and excluded. Conflicting profiles: {ConflictingProfiles}", 
                            string.Join(", ", conflictingProfiles));
                        
                        return new ServiceResponse<(string, List<ConfAttribute>)>(
                            false, 
                            ResponseStatus.BadRequest, 
                            $"Configuration profile conflict: The following profiles cannot be both included and excluded: {string.Join(", ", conflictingProfiles)}. Please review your configuration profile parameters.");
                    }
                }
                
                List<ConfAttribute> confAttrsList;
                // A zero or negative Id selects the new-cluster path below, which builds
                // attributes from defaults instead of a stored group.
                if (confGroupId > 0)
                {
                    // AsSplitQuery issues a separate SQL query per include path instead of one
                    // wide join over the cluster's groups, ConfSets and profiles.
                    ConfGroup? confGroup = await _dbcontext.ConfGroups
                    .AsSplitQuery()
                    .Where(cg => cg.Id == confGroupId)
                    .Include(cg=>cg.Cluster).ThenInclude(c=>c.ConfGroups).ThenInclude(cg=>cg.ConfSets)
                    .Include(cg=>cg.Cluster).ThenInclude(c=>c.ConfigurationProfiles)
                    .FirstOrDefaultAsync();

                    if (confGroup == null)
                    {
                        _logger.LogError("ConfGroup with Id: {ConfGroupId} not found", confGroupId);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.NotFound, $"ConfGroup with Id: {confGroupId} not found");
                    }
                    _logger.LogDebug("Config Group found with Name: {Name}", confGroup.Name);

                    // Ordering ascending and taking the last element picks the highest Version;
                    // for example, versions 2, 5 and 3 give 5. An empty collection yields null and
                    // a NotFound response.
                    var latestConfSet = confGroup.ConfSets.OrderBy(cs => cs.Version).LastOrDefault();

                    if (latestConfSet == null)
                    {
                        _logger.LogError("latest ConfSet for ConfGroup with Id: {ConfGroupId} not found", confGroupId);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.NotFound, $"latest ConfSet for ConfGroup with Id: {confGroupId} not found");
                    }
                    _logger.LogDebug("ConfSet found with version: {Version}", latestConfSet.Version);
                    
                    var confSetConfAttrResponse = await _confSetService.GetInheritedConfAttributesAsync(latestConfSet.Id);
                    _logger.LogDebug("getting Config Attributes of ConfSet with Id: {Id} and version: {Version}", latestConfSet.Id, latestConfSet.Version);
                    // The ConfSet result counts as usable only if it is both successful and Ok.
                    // Otherwise its own status code and error summary are passed through
                    // unchanged.
                    if (!confSetConfAttrResponse.Success || confSetConfAttrResponse.StatusCode != ResponseStatus.Ok)
                    {
                        _logger.LogError("Could not get the Config attributes of ConfSet with Id: {Id} and version: {Version}", latestConfSet.Id, latestConfSet.Version);
                        _logger.LogError(confSetConfAttrResponse.ErrorSummary);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, confSetConfAttrResponse.StatusCode, confSetConfAttrResponse.ErrorSummary);
                    }
                    // Item1 of the ConfSet service result is the attribute list; the rest of that
                    // tuple is not used here.
                    confAttrsList = confSetConfAttrResponse.Data.Item1;
                    _logger.LogDebug("getting Config Attributes of ConfSet with Id: {Id} and version: {Version}", latestConfSet.Id, latestConfSet.Version);

                    // Apply configuration profile modifications
                    confAttrsList = ApplyConfigurationProfileModifications(confAttrsList, additionalConfigurationProfilesToInclude, configurationProfilesToExclude);
                }
                else
                {
                    _logger.LogDebug("Config Group Id is {ConfGroupId} so we are setting-up a new Config Group (new Cluster Setup)", confGroupId); 
                    _logger.LogDebug("Getting Default Config Attributes for TargetSoftwares: {TargetSoftwaresNames}", string.Join(", ", input.TargetSoftwares.Select(x => x.Name)));
                    // input is dereferenced here without a null check, so this path requires a
                    // non-null input with TargetSoftwares set.
                    var defaultSettings = await _confAttributeService.GetDefaultSettingsAsync(input.TargetSoftwares,input.TargetSoftwareSettings);
                    if (!defaultSettings.Success)
                    {
                        _logger.LogError("Could not get the Default Config Attributes for TargetSoftwares: {TargetSoftwaresNames}", string.Join(", ", input.TargetSoftwares.Select(x => x.Name)));
                        _logger.LogError(defaultSettings.ErrorSummary);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, defaultSettings.ErrorSummary);
                    }
                    //final adjusts to data, marge the default settings with the custom settings
                    _logger.LogDebug("merging the default settings with the custom settings");
                    
                    //read the itemnized custom settings and convert dictionary object
                    var desiredSettings = new Dictionary<string, string>();
                    // A key repeated across the custom settings makes Dictionary.Add throw, and a
                    // null CustomSettings collection throws on enumeration. Both land in this
                    // catch and return BadRequest.
                    try
                    {
                        _logger.LogDebug("converting TargetSoftwareSettings custom settings json input to dictionary");
                        if (input.TargetSoftwareSettings == null || input.TargetSoftwareSettings.Count == 0)
                        {
                            _logger.LogDebug("no TargetSoftware custom settings is set, we are using the default settings only.");
                        }
                        else
                        {
                            foreach (var targetSoftwareSettings in input.TargetSoftwareSettings)
                            {
                                foreach (var setting in targetSoftwareSettings.CustomSettings!)
                                {
                                    // Only the log output is cut to 20 characters plus an
                                    // ellipsis; the full string goes into the dictionary.
                                    _logger.LogDebug("adding Key: {Key} , Value: {Value}", setting.Key, setting.Value.ToString().Length > 20 ? setting.Value.ToString().Substring(0, 20) + "..." : setting.Value.ToString());
                                    desiredSettings.Add(setting.Key, setting.Value.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while iterating over input.TargetSoftwareSettings: {Message}", ex.Message);
                        _logger.LogDebug(ex.ToString());
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BadRequest, "Invalid TargetSoftwareSettings custom settings: duplicate or missing custom settings.");
                    }
                    var settingsWithDefaultAndCustom = new List<ConfAttribute>();
                    _logger.LogDebug("merge the default settings with the custom settings (if any), with custom settings taking precedent");
                    
                    // Every default attribute is kept exactly once, in the defaults' order, and a
                    // custom value replaces only its Value. Example: defaults a=1, b=2 with custom
                    // b=9, c=4 give a=1, b=9; c is reported by the warning below.
                    foreach (var confAttr in defaultSettings.Data)
                    {
                        _logger.LogDebug("working on Key: {Key}", confAttr.Key);
                        if (desiredSettings.ContainsKey(confAttr.Key))
                        {
                            _logger.LogDebug("Key is set in custom settings, using Key: {Key} custom settings value: {Value}{Etc}", 
                                confAttr.Key, desiredSettings[confAttr.Key].Substring(0, Math.Min(20, desiredSettings[confAttr.Key].Length)), desiredSettings[confAttr.Key].Length > 20 ? "..." : "");
                            // The replacement copies only Key, Type, Value and
                            // ConfigurationProfile from the default. Other properties, such as
                            // IsTemplate, keep the new object's initial values.
                            settingsWithDefaultAndCustom.Add(new ConfAttribute
                            {
                                Key = confAttr.Key,
                                Type = confAttr.Type,
                                Value = desiredSettings[confAttr.Key],
                                ConfigurationProfile = confAttr.ConfigurationProfile
                            });
                        }
                        else
                        {
                            _logger.LogDebug("Key is NOT set in custom settings, using Key: {Key} default value: {Value}{Etc}", 
                                confAttr.Key, confAttr.Value.Substring(0, Math.Min(20, confAttr.Value.Length)), confAttr.Value.Length > 20 ? "..." : "");
                            // Without an override, the default object itself is put in the merged
                            // list.
                            settingsWithDefaultAndCustom.Add(confAttr);
                        }

                    }
                    confAttrsList = settingsWithDefaultAndCustom;
                    _logger.LogDebug("got {Count} Config Attribute from merged settings", confAttrsList.Count);

                    // Apply configuration profile modifications for new clusters
                    confAttrsList = ApplyConfigurationProfileModifications(confAttrsList, additionalConfigurationProfilesToInclude, configurationProfilesToExclude);

                    // Get the list of provided custom settings which NOT exist in default settings list
                    var targetSoftwareDefaultSettingsKeysList = defaultSettings.Data.Select(x => x.Key).ToList();
                    // Custom keys absent from the defaults never enter the merged list; they are
                    // only reported here as ignored.
                    var customSettingsWithoutDefaultValuesList = desiredSettings.Select(x => x.Key).Where(s => !targetSoftwareDefaultSettingsKeysList.Contains(s)).ToList();
                    if (customSettingsWithoutDefaultValuesList.Any())
                    {
                        _logger.LogWarning("Custom settings with Keys: {Keys} where ignored since they do not have a reference in the database.", string.Join(",",customSettingsWithoutDefaultValuesList));
                    }

                }
                    
                _logger.LogDebug("start serializing data to json");
                // An ExpandoObject used through IDictionary holds string keys with mixed value
                // types, which JsonSerializer writes as one JSON object. A later assignment to the
                // same key overwrites the earlier one.
                IDictionary<string, object?> confSettings = new ExpandoObject();
                _logger.LogDebug("iterating over Config Attributes list");
                foreach (var attr in confAttrsList)
                {
                    _logger.LogDebug("iterating over Config Attribute with Key: {Key} of type: {Type}", attr.Key, attr.Type);

                    if (attr.Type == ConfAttributeType.String)
                    {
                        // A template's content is written to a new temporary file, and the key
                        // maps to that file path instead of the content. The continue skips the
                        // plain string assignment below.
                        if (attr.IsTemplate)
                        {
                            _logger.LogDebug("Config attribute isTemplate flag is set, converting the content into a local temporary file");
                            try
                            {
                                var tempFilePath = Path.GetTempFileName();
                                FileStream openedFile = System.IO.File.Create(tempFilePath);
                                StreamWriter fileWriter = new StreamWriter(openedFile);
                                await fileWriter.WriteAsync(attr.Value);
                                // Disposing the writer flushes the content and closes the
                                // underlying file stream before the path is recorded.
                                await fileWriter.DisposeAsync();
                                confSettings[attr.Key] = tempFilePath;
                                _logger.LogDebug("temporary file path is: {Path}", tempFilePath);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error while writing temporary file: {Message}", ex.Message);
                                _logger.LogDebug(ex.ToString());
                                return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, "Unexpected error encountered while writing temporary file.");
                            }
                            continue;
                        }
                        confSettings[attr.Key] = attr.Value;
                    }
                    else if (attr.Type == ConfAttributeType.Boolean)
                    {
                        // After trimming and lower-casing, only true, yes and on become true. Any
                        // other text, including 1 or an empty string, becomes false.
                        string cleanedValue = attr.Value.Trim().ToLower();
                        if (cleanedValue == "true" || cleanedValue == "yes" || cleanedValue == "on")
                        {
                            confSettings[attr.Key] = true;                       
                        }
                        else
                        {
                            confSettings[attr.Key] = false;
                        }
                        
                    }
                    else if (attr.Type == ConfAttributeType.Integer)
                    {
                        string cleanedValue = attr.Value.Trim();
                        // TryParse rejects text that is not a whole number within Int32, for
                        // example 2147483648 or 3.5. The whole call then fails with BackendError
                        // naming the key.
                        if (Int32.TryParse(cleanedValue, out int parsedvalue))
                        {
                            confSettings[attr.Key] = parsedvalue;
                            _logger.LogDebug("Successfully parsed integer value {Value} for Key: {Key}", parsedvalue, attr.Key);
                        }
                        else
                        {
                            _logger.LogError("Failed to parse integer value '{Value}' for Key: {Key}, please use a valid integer value.", cleanedValue, attr.Key);
                            return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, $"Failed to parse integer value '{cleanedValue}' for key: {attr.Key}, please use a valid integer value.");
                        }
                    }
                    else
                    {
                        // Any type other than String, Boolean or Integer stops the whole call
                        // instead of skipping the attribute.
                        _logger.LogError("Unknown config attribute type {Type} for attribute with Key: {Key}", attr.Type, attr.Key);
                        return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, $"Unknown config attribute type {attr.Type} for attribute with key: {attr.Key}");
                    }
                }

                _logger.LogDebug("adding host-specific settings.");
                // This is assigned after all attributes, so it replaces any attribute whose key is
                // also hostSpecificSettings.
                confSettings["hostSpecificSettings"] = GetHostSpecificSettings(hosts);


                _logger.LogDebug("finally serialize the dynamic object");

                // Serialize the result object to a JSON string
                string serializedResult = JsonSerializer.Serialize(confSettings);
                _logger.LogDebug("Exiting GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync successfully.");
                // The list returned with the JSON is the one that was serialized, after the
                // profile modifications.
                return new ServiceResponse<(string, List<ConfAttribute>)>(true, ResponseStatus.Ok, (serializedResult, confAttrsList));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<(string, List<ConfAttribute>)>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving ConfGroup software settings.");
            }
        }
    }
}
