using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Json;

namespace BrameRix.Services.ConfGroupService;

public partial class ConfGroupService : IConfGroupService
{
    /// <summary>
    /// Applies configuration profile modifications to the current configuration attributes.
    /// </summary>
    /// <param name="currentConfAttrs">The current configuration attributes.</param>
    /// <param name="additionalProfiles">The additional configuration profiles to consider for adding attributes.</param>
    /// <param name="excludedProfiles">The configuration profiles to exclude attributes from.</param>
    /// <returns>The modified configuration attributes.</returns>
    private List<ConfAttribute> ApplyConfigurationProfileModifications(
        List<ConfAttribute> currentConfAttrs,
        ICollection<ConfigurationProfile>? additionalProfiles,
        ICollection<ConfigurationProfile>? excludedProfiles)
    {
        // Start with the current attributes
        List<ConfAttribute> modifiedConfAttrs = new List<ConfAttribute>(currentConfAttrs);
        
        // Get the list of existing profile IDs to avoid double-applying
        List<long> existingProfileIds = currentConfAttrs
            .Where(attr => attr.ConfigurationProfile != null)
            .Select(attr => attr.ConfigurationProfile!.Id)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
            
        _logger.LogDebug("Found {Count} existing configuration profiles in current attributes: {ProfileIds}", 
            existingProfileIds.Count, string.Join(", ", existingProfileIds));
        
        // Apply exclusions first
        if (excludedProfiles != null && excludedProfiles.Count > 0)
        {
            _logger.LogDebug("Excluding configuration attributes from {Count} excluded profiles", excludedProfiles.Count);
            
            foreach (ConfigurationProfile excludedProfile in excludedProfiles)
            {
                // Find attributes that belong to the excluded profile
                var attrsToRemove = modifiedConfAttrs
                    .Where(attr => attr.ConfigurationProfile != null && attr.ConfigurationProfile.Id == excludedProfile.Id)
                    .ToList();
                
                // Skip if the excluded profile doesn't exist in the current attributes
                if (attrsToRemove.Count == 0)
                {
                    _logger.LogDebug("Configuration profile {ProfileName} (ID: {ProfileId}) is not present in current attributes, skipping exclusion", 
                        excludedProfile.Name, excludedProfile.Id);
                    continue;
                }
                
                // Log details about attributes being removed
                List<string> removedAttributeKeys = attrsToRemove.Select(attr => attr.Key).ToList();
                
                foreach (ConfAttribute attrToRemove in attrsToRemove)
                {
                    modifiedConfAttrs.Remove(attrToRemove);
                }
                
                _logger.LogDebug("Excluded {Count} configuration attributes from profile {ProfileName} (ID: {ProfileId}): {RemovedAttrs}", 
                    attrsToRemove.Count, excludedProfile.Name, excludedProfile.Id, 
                    string.Join(", ", removedAttributeKeys));
            }
            
            _logger.LogDebug("Total attributes after exclusions: {Count}", modifiedConfAttrs.Count);
        }
        
        // Apply additions
        if (additionalProfiles != null && additionalProfiles.Count > 0)
        {
            _logger.LogDebug("Adding configuration attributes from {Count} additional profiles", additionalProfiles.Count);
            
            foreach (ConfigurationProfile additionalProfile in additionalProfiles)
            {
                //Skip profiles that already have attributes in the current configuration
                if (existingProfileIds.Contains(additionalProfile.Id))
                {
                    _logger.LogDebug("Configuration profile {ProfileName} (ID: {ProfileId}) is already included in current attributes, skipping addition", 
                        additionalProfile.Name, additionalProfile.Id);
                    continue;
                }
                
                // Find attributes from the additional profile
                var attrsToAdd = _dbcontext.ConfAttributes
                    .Where(attr => attr.ConfigurationProfile.Id == additionalProfile.Id && attr.IsDefault)
                    .ToList();
                
                _logger.LogDebug("Adding {Count} configuration attributes from profile {ProfileName} (ID: {ProfileId})", 
                    attrsToAdd.Count, additionalProfile.Name, additionalProfile.Id);
                
                foreach (ConfAttribute additionalAttr in attrsToAdd)
                {
                    // Check if attribute already exists (by key and target software)
                    var existingAttr = modifiedConfAttrs.FirstOrDefault(attr => 
                        attr.Key == additionalAttr.Key && attr.TargetSoftware == additionalAttr.TargetSoftware);
                    
                    if (existingAttr == null)
                    {
                        modifiedConfAttrs.Add(additionalAttr);
                        _logger.LogDebug("Added configuration attribute {Key} from profile {ProfileName}", 
                            additionalAttr.Key, additionalProfile.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Configuration attribute conflict detected: Key '{Key}' from additional profile '{ProfileName}'(ID: {ProfileId}) already exists in current configuration. This may indicate overlapping configuration profiles or duplicate attribute definitions. Existing attribute will be preserved. please contact support@vendor.example for assistance.", 
                             additionalAttr.Key, additionalProfile.Name, additionalProfile.Id);
                    }
                }
            }
            
            _logger.LogDebug("Total attributes after additions: {Count}", modifiedConfAttrs.Count);
        }
        
        return modifiedConfAttrs;
    }
    /// <summary>
    /// Gets an object containing the settings that are unique to each host, like the Api Key and the running services instances.
    /// </summary>
    /// <remarks>
    /// This includes the Fqdn of each host, and the settings that are already defined in the database for each host.
    /// </remarks>
    /// <param name="hosts">The hosts to get the settings from</param>
    /// <returns>An object containing the host settings | an empty dictionary in case of an error</returns>
    private Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto> GetHostSpecificSettings(ICollection<HostInputDto> hosts, Dictionary<string, ICollection<string>>? suricataTargetInstancesNamesPerHost = null, Dictionary<string, ICollection<string>>? suricataTargetInstancesServiceNamesPerHost = null)
    {
        try
        {
            _logger.LogDebug("Running GetHostSpecificSettings with Hosts: {Fqdns}", string.Join(", ", hosts.Select(x => x.FQDN)));
            _logger.LogTraceIfDebugBuild("Hosts: {Hosts}", [JsonSerializer.Serialize(hosts.Select(x => new { x.FQDN, x.ServicesInstances }))]);
            
            _logger.LogDebug("creating host-specific settings.");

            // Create a dictionary to hold host-specific settings
            Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto> hostSpecificSettings = new Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto>();   

            // Populate host-specific settings based on the hosts
            foreach (HostInputDto host in hosts)
            {
                if (!hostSpecificSettings.ContainsKey(host.FQDN))
                {
                    hostSpecificSettings.Add(
                        host.FQDN,
                        new AnsiblePlaybookHostSpecificSettingsInputDto
                        {
                            FQDN = host.FQDN,
                            ApiKey = host.ApiKey,
                            servicesInstances = host.ServicesInstances,
                            SuricataTargetInstancesNames = suricataTargetInstancesNamesPerHost?.GetValueOrDefault(host.FQDN),
                            SuricataTargetInstancesServiceNames = suricataTargetInstancesServiceNamesPerHost?.GetValueOrDefault(host.FQDN)
                        });
                } else {
                    _logger.LogError("duplicate hosts found, will be ignored, Host: {Fqdn}", host.FQDN);
                }
                
            }
            return hostSpecificSettings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetHostSpecificSettings: {Message}", ex.Message);
            return new Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto>(); // Return empty dictionary on error
        }
    }

    /// <summary>
    /// Gets an object containing the settings that are unique to each host, like the Api Key and the running services instances.
    /// </summary>
    /// <remarks>
    /// This includes the Fqdn of each host, and the settings that are already defined in the database for each host.
    /// </remarks>
    /// <param name="hosts">The hosts to get the settings from</param>
    /// <returns>A JSON object wrapped in an object containing the host settings, to be used in an ansible extravars playbook | a failed response in case of an error</returns>
    public ServiceResponse<string> GetHostSpecificSettingsAsJson(ICollection<Host> hosts, Dictionary<string, ICollection<string>>? suricataTargetInstancesNamesPerHost = null, Dictionary<string, ICollection<string>>? suricataTargetInstancesServiceNamesPerHost = null)
    {
        try
        {
            _logger.LogDebug("Running GetHostSpecificSettingsAsJson with Hosts: {Fqdns}", string.Join(", ", hosts.Select(x => x.FQDN)));
            JsonSerializerOptions OptionsIndentationFalse = new JsonSerializerOptions { WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            
            // Get the host-specific settings
            ICollection<HostInputDto> hostDtos = hosts.ToInputDto();
            _logger.LogDebug("getting host settings into the appropriate json format.");
            Dictionary<string, AnsiblePlaybookHostSpecificSettingsInputDto>? hostSpecificSettings = GetHostSpecificSettings(hostDtos, suricataTargetInstancesNamesPerHost, suricataTargetInstancesServiceNamesPerHost);
            if(hostSpecificSettings == null)
            {
                _logger.LogError("Error in GetHostSpecificSettingsAsJson: hostSpecificSettings is null");
                return new ServiceResponse<string>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    errorSummary: "Unexpected error encountered while retrieving host-specific settings, message: hostSpecificSettings is null"
                );
            }
            // Serialize the host settings to JSON
            _logger.LogDebug("serializing host settings into json.");
            string hostSettingsJson = JsonSerializer.Serialize(hostSpecificSettings, OptionsIndentationFalse);

            // Create the final JSON object with the "hostSpecificSettings" key, wrapping the host settings JSON
            _logger.LogDebug("Wrapping host settings json into a json object with key \"hostSpecificSettings\".");
            hostSettingsJson = "{\"hostSpecificSettings\":" + hostSettingsJson + "}";

            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: hostSettingsJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetHostSpecificSettingsAsJson: {Message}", ex.Message);
            _logger.LogError(ex.ToString());
            return new ServiceResponse<string>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                errorSummary: "Unexpected error encountered while retrieving host-specific settings, message: " + ex.Message);
        }
    }
    /// <summary>
    /// Moves a host to another config group
    /// </summary>
    /// <param name="input">Input data containing the host to move and the target config group id</param>
    /// <returns>a service response containing a boolean of True in case of success</returns>
    public async Task<ServiceResponse<bool>> MoveHostsToConfGroup(MoveHostsToConfGroupInputDto input)
    {
        try
        {
            _logger.LogDebug("Running MoveHostsToConfGroup with confGroupId: {ConfGroupId} ,hosts: {Fqdns}", input.confGroupId, string.Join(", ", input.Hosts.Select(x => x.FQDN)));
             // Find the ConfGroup to which the host will be moved
            ConfGroup? confGroup = await _dbcontext.ConfGroups
                .Where(cg => cg.Id == input.confGroupId)
                .Include(cg => cg.Cluster)
                .FirstOrDefaultAsync();
            if (confGroup == null)
            {
                _logger.LogError("Config Group with id: {ConfGroupId} not found", input.confGroupId);
                return new ServiceResponse<bool>(
                    success: false,
                    statusCode: ResponseStatus.NotFound,
                    errorSummary: $"Config Group with id: {input.confGroupId} not found");
            }
            _logger.LogDebug("verifying all hosts exist in the same cluster");
            Cluster? cluster = await _dbcontext.Clusters
                .Where(c => c.Id == confGroup.Cluster.Id)
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            List<string> inputHostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
            List<string> clusterHostsFQDNs = cluster!.ConfGroups
                .SelectMany(cg => cg.Hosts)
                .Select(h => h.FQDN)
                .ToList();
            foreach (var hostfqdn in inputHostsFQDNs)
            {
                if (!clusterHostsFQDNs.Contains(hostfqdn))
                {
                    _logger.LogError("host {Fqdn} not found in Cluster: {ClusterName}", hostfqdn, cluster.Name);
                    return new ServiceResponse<bool>(
                        success: false,
                        statusCode: ResponseStatus.NotFound,
                        errorSummary: "host " + hostfqdn + " not found in Cluster: " + cluster.Name);
                }
            }
            List<Host> hostsToMove = cluster.ConfGroups
                .SelectMany(cg => cg.Hosts)
                .Where(h => inputHostsFQDNs.Contains(h.FQDN))
                .ToList();

            _logger.LogDebug("reassigning hosts: {Fqdns} to the target Config Group: {ConfGroupName}", string.Join(", ", hostsToMove.Select(x => x.FQDN)), confGroup.Name);

            // Reassign the host to the target ConfGroup
            foreach (Host host in hostsToMove)
            {
                _dbcontext.Attach(host);
                host.ConfGroup = confGroup;
                _dbcontext.Entry(host).Reference(x => x.ConfGroup).IsModified = true;
                host.NeedsConfigUpdate = true; // Flag the host for a configuration update
                _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
            }
            _logger.LogDebug("saving changes to database");
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting MoveHostsToConfGroup successfully.");
            return new ServiceResponse<bool>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MoveHostsToConfGroup: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                errorSummary: "Unexpected error encountered while moving hosts to config group.");
        }
    }   
}
