/*
 * Reads configuration sets and their attributes through the Entity Framework context and works out
 * each set's effective attributes against its cluster's group named "Default".
 * GetConfSetWithInheritedConfAttributesAsync calls GetInheritedConfAttributesAsync, which always
 * calls GetNoneInheritedConfAttributesAsync for the requested set. For a set outside the "Default"
 * group it then calls GetDefaultConfGroupLatestConfSetAsync, and calls
 * GetNoneInheritedConfAttributesAsync again for the highest-version set of that group. Each method
 * reloads its set by id instead of receiving entities, and wraps results in a ServiceResponse, so
 * callers check Success and StatusCode rather than catching exceptions.
 * GetDefaultConfAttributesAsync is separate: it filters the attributes flagged IsDefault by
 * software names and profile ids.
 */
using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services;

/// <summary>
/// Holds no state besides the injected services, so all data comes from the shared BrameRixContext.
/// An EF Core context does not support concurrent operations, so calls on one instance must be
/// awaited one after another, as the methods below do internally.
/// </summary>
public class ConfSetService : IConfSetService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IConfAttributeService _confAttributeService;
    private readonly ILogger<ConfSetService> _logger;

    public ConfSetService(BrameRixContext dbcontext, IConfAttributeService confAttributeService, ILogger<ConfSetService> logger)
    {
        _dbcontext = dbcontext;
        _confAttributeService = confAttributeService;
        _logger = logger;
    }
    /// <summary>
    /// This method retrieves the ConfAttributes of a given ConfSet Id merged with inherited ones from the latest ConfSet of the Default ConfGroup.
    /// </summary>
    /// <param name="confSetId"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ConfSetOutputDto>> GetConfSetWithInheritedConfAttributesAsync(long confSetId)
    {
        // Starts as an empty DTO but is only returned after the success branch below replaces it,
        // so callers never see this blank instance.
        ConfSetOutputDto retVal = new ConfSetOutputDto();
        try
        {
            _logger.LogDebug($"Running GetConfSetWithInheritedConfAttributesAsync with confSetId: {confSetId}");
            // Loads the set together with its group, so the null checks below can tell a missing
            // set apart from a set whose group is missing. The attribute list returned later does
            // not come from this query but from GetInheritedConfAttributesAsync.
            var confSet = await _dbcontext.ConfSets
                .Where(cs => cs.Id == confSetId)
                .Include(cs => cs.ConfAttributes)
                    .ThenInclude(ca => ca.ConfigurationProfile)
                .Include(cs => cs.ConfGroup)
                    .ThenInclude(c => c.Cluster)
                .FirstOrDefaultAsync();
            // A missing id ends here as NotFound before any inheritance work runs.
            if (confSet == null)
            {
                _logger.LogError($"ConfSet with Id: {confSetId} not found");
                return new ServiceResponse<ConfSetOutputDto>(false, ResponseStatus.NotFound, $"ConfSet with Id: {confSetId} not found");
            }
            _logger.LogDebug($"ConfSet found with version: {confSet.Version}");

            if (confSet.ConfGroup == null)
            {
                _logger.LogError($"Config Group of ConfSet with Id: {confSetId} not found");
                return new ServiceResponse<ConfSetOutputDto>(false, ResponseStatus.NotFound, $"Config Group of ConfSet with Id: {confSetId} not found");
            }

            _logger.LogDebug($"Config Group found with Name: " + confSet.ConfGroup.Name);

            _logger.LogDebug($"getting inherited config attributes of ConfSet with Id: {confSetId}");
            // Issues its own queries for the same id. Only Item2, the DTO list with the override
            // flags, is used below; the entity list in Item1 is dropped.
            var confAttributesResp = await GetInheritedConfAttributesAsync(confSetId);
            // Any failure status from the inner call, such as NotFound for a missing Default
            // group, is passed on unchanged with its description instead of being turned into a
            // generic error.
            if (!confAttributesResp.Success || confAttributesResp.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogError($"could not get inherited config attributes of ConfSet with Id: {confSetId}");
                _logger.LogError(confAttributesResp.Description);
                return new ServiceResponse<ConfSetOutputDto>(false, confAttributesResp.StatusCode, confAttributesResp.Description);
            }
            else
            {
                // Id, Version and Notes come from the requested set, while the attribute list may
                // mostly come from the Default group's latest set when the requested set is
                // custom.
                retVal = new ConfSetOutputDto
                {
                    Id = confSet.Id,
                    Version = confSet.Version,
                    Notes = confSet.Notes,
                    ConfAttributes = confAttributesResp.Data.Item2
                };
            }

            _logger.LogDebug("Exiting GetConfSetWithInheritedConfAttributesAsync successfully");
            return new ServiceResponse<ConfSetOutputDto>(true, ResponseStatus.Ok, retVal);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetConfSetWithInheritedConfAttributesAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            // Exceptions from the query or from the nested call end up here, so callers always
            // receive a response object with BackendError rather than an exception.
            return new ServiceResponse<ConfSetOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving ConfSets with id: " + confSetId.ToString());
        }
    }

    /// <summary>
    /// Get the non-inherited list of ConfAttributes for a given ConfSet
    /// </summary>
    /// <param name="confSetId"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<List<ConfAttribute>>> GetNoneInheritedConfAttributesAsync(long confSetId)
    {
        try
        {
            _logger.LogDebug($"Running GetNoneInheritedConfAttributesAsync with confSetId: {confSetId}");
            // Loads only the set's own attributes and their profiles. Nothing from the Default
            // group is looked at here.
            var confSet = await _dbcontext.ConfSets
                .Where(cs => cs.Id == confSetId)
                .Include(cs => cs.ConfAttributes)
                    .ThenInclude(ca => ca.ConfigurationProfile)
                .FirstOrDefaultAsync();
            if (confSet == null)
            {
                _logger.LogWarning($"ConfSet with Id: {confSetId} not found.");
                return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.NotFound, $"ConfSet with Id: {confSetId} not found.");
            }
            _logger.LogDebug($"ConfSet found with version: {confSet.Version}");

            _logger.LogDebug("Exiting GetNoneInheritedConfAttributesAsync successfully");
            // ToList builds a new list over the loaded entities. A set with no attributes returns
            // an empty list with Ok, not NotFound.
            return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.Ok, confSet.ConfAttributes.ToList());
        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetNoneInheritedConfAttributesAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.BackendError, "Unexpected error encountered while getting ConfAttributes for ConfSet.");
        }
    }
    /// <summary>
    /// Get the list of inherited ConfAttributes for a given ConfSet. 
    /// If the ConfSet is part of the Default ConfGroup it will just return the non-inherited ones
    /// Otherwise it will merge the non-inherited ones with the latest default ConfGroup ConfSet ConfAttributes.
    /// ConfAttributes without any value in the non-inherited ones will get the value from the default ConfSet.
    /// ConfAttributes will IsOverridingDefaultConfGroupValue set to true if they provide a value in the non-inherited ones that overrides the default ConfSet value.
    /// </summary>
    /// <param name="confSetId"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<(List<ConfAttribute>,List<ConfAttributeOutputDto>)>> GetInheritedConfAttributesAsync(long confSetId)
    {
        try
        {
            _logger.LogDebug($"Running GetInheritedConfAttributesAsync with confSetId: {confSetId}");
            // Loads the group only so its name can be checked. The attributes come from
            // GetNoneInheritedConfAttributesAsync, which queries the same id again.
            var confSet = await _dbcontext.ConfSets
                .Where(cs => cs.Id == confSetId)
                .Include(cs => cs.ConfGroup)
                .FirstOrDefaultAsync();
            if (confSet == null)
            {
                _logger.LogError($"ConfSet with Id: {confSetId} not found.");
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(false, ResponseStatus.NotFound, $"ConfSet with Id: {confSetId} not found.");
            }
            _logger.LogDebug($"ConfSet found with version: {confSet.Version}");

            _logger.LogDebug($"getting the non-inherited config attributes for ConfSet with Id: {confSetId}");
            // Fetched before the group check because both branches need this set's own attributes:
            // as the result for a default set, or as the overrides for a custom one.
            var nonInheritedConfAttrsResp = await GetNoneInheritedConfAttributesAsync(confSetId);
            if (!nonInheritedConfAttrsResp.Success || nonInheritedConfAttrsResp.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogError($"could not get the non-inherited config attributes for ConfSet with Id: {confSetId}");
                _logger.LogError(nonInheritedConfAttrsResp.Description);
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(false, nonInheritedConfAttrsResp.StatusCode, nonInheritedConfAttrsResp.Description);
            }

            // Exact, case-sensitive comparison with the literal "Default", made in memory on the
            // loaded group.
            if (confSet.ConfGroup.Name == "Default")
            {
                _logger.LogDebug("this is a default config group, returning the non-inherited list of config attributes");
                _logger.LogDebug("Exiting GetInheritedConfAttributesAsync successfully");
                // Item1 is the same list the helper returned, and Item2 mirrors it item by item.
                // Because the set belongs to the default group itself, nothing overrides anything:
                // the flag is false and DefaultConfGroupValue repeats the attribute's own Value.
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(true, ResponseStatus.Ok, (nonInheritedConfAttrsResp.Data, nonInheritedConfAttrsResp.Data.Select(attr => new ConfAttributeOutputDto
                {
                    Id = attr.Id,
                    TargetSoftware = attr.TargetSoftware,
                    ConfigurationSection = attr.ConfigurationSection,
                    ConfigurationSectionOrder = attr.ConfigurationSectionOrder,
                    ConfigurationSubSection = attr.ConfigurationSubSection,
                    ConfigurationSubSectionOrder = attr.ConfigurationSubSectionOrder,
                    DisplayName = attr.DisplayName,
                    DisplayOptions = attr.DisplayOptions,
                    Type = attr.Type,
                    Key = attr.Key,
                    Value = attr.Value!,
                    Order = attr.Order,
                    IsDefault = attr.IsDefault,
                    IsTemplate = attr.IsTemplate,
                    IsOverridingDefaultConfGroupValue = false,
                    DefaultConfGroupValue = attr.Value!
                }).ToList()));
            }
            else
            {
                _logger.LogDebug("this is a custom config group, we merge the config attributes from this group and the Default Config Group.");
                _logger.LogDebug("getting the latest ConfSet of the Default Config Group.");
                // Receives the custom set's id, not a group id. The helper climbs from that set to
                // its cluster to find the cluster's "Default" group.
                var latestConfSetResp = await GetDefaultConfGroupLatestConfSetAsync(confSetId);
                if (!latestConfSetResp.Success || latestConfSetResp.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError($"could not get the latest ConfSet of the Default Config Group for ConfSet with Id: {confSetId}");
                    _logger.LogError(latestConfSetResp.Description);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(false, latestConfSetResp.StatusCode, latestConfSetResp.Description);
                }
                _logger.LogDebug($"got the latest ConfSet of the Default Config Group with version: {latestConfSetResp.Data.Version} and Id: {latestConfSetResp.Data.Id}");
                _logger.LogDebug($"getting the none inherited Config attributes of the ConfSet with Id: {latestConfSetResp.Data.Id}");
                // The default set's own attributes form the base list. Its length and order decide
                // the length and order of both merged lists.
                var latestConfSetAttrsResp = await GetNoneInheritedConfAttributesAsync(latestConfSetResp.Data.Id);
                if (!latestConfSetAttrsResp.Success || latestConfSetAttrsResp.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError($"could not get the none inherited Config attributes for ConfSet with Id: {confSetId}");
                    _logger.LogError(latestConfSetAttrsResp.Description);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(false, latestConfSetAttrsResp.StatusCode, latestConfSetAttrsResp.Description);
                }
                _logger.LogDebug($"got {latestConfSetAttrsResp.Data.Count} none inherited Config attributes for ConfSet with Id: {confSetId}");
                _logger.LogDebug("finally return the merged list");

                // Builds one entry per default attribute, taking the custom attribute instead when
                // it has the same TargetSoftware and Key and a non-null Value. Custom attributes
                // whose key has no match in the default set are left out of the result. Example:
                // default ("A","port","80") and custom ("A","port","8080") yield the custom
                // entity; a custom ("A","port",null) keeps the default one.
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(true, ResponseStatus.Ok, (latestConfSetAttrsResp.Data.Select(attr =>
                {
                    // Find returns the first match in the custom list, so if the custom set holds
                    // two attributes with the same software and key, only the earlier one counts.
                    // A null Value means "not set", which lets the default value through.
                    var overridingConfAttr = nonInheritedConfAttrsResp.Data.Find(oca => 
                    oca.TargetSoftware == attr.TargetSoftware && 
                    oca.Key == attr.Key && oca.Value != null);
                    if (overridingConfAttr == null)
                    {
                        // These debug lines are written when ToList runs the projection, not when
                        // Select is declared.
                        _logger.LogDebug($"Config attribute with Key: {attr.Key} is NOT in the overriding list");
                        return attr;
                    }
                    else
                    {
                        _logger.LogDebug($"Config attribute with Key: {attr.Key} is IN the overriding list");
                        return overridingConfAttr;
                    }
                }).ToList(),latestConfSetAttrsResp.Data.Select(attr =>
                {
                    var overridingConfAttr = nonInheritedConfAttrsResp.Data.Find(oca => 
                    oca.TargetSoftware == attr.TargetSoftware && 
                    oca.Key == attr.Key && oca.Value != null);
                    if (overridingConfAttr == null)
                    {
                        // A non-overridden default attribute reports its own value both as Value
                        // and as DefaultConfGroupValue.
                        return new ConfAttributeOutputDto
                        {
                            Id = attr.Id,
                            TargetSoftware = attr.TargetSoftware,
                            ConfigurationSection = attr.ConfigurationSection,
                            ConfigurationSectionOrder = attr.ConfigurationSectionOrder,
                            ConfigurationSubSection = attr.ConfigurationSubSection,
                            ConfigurationSubSectionOrder = attr.ConfigurationSubSectionOrder,
                            DisplayName = attr.DisplayName,
                            DisplayOptions = attr.DisplayOptions,
                            Type = attr.Type,
                            Key = attr.Key,
                            Value = attr.Value!,
                            Order = attr.Order,
                            IsDefault = attr.IsDefault,
                            IsTemplate = attr.IsTemplate,
                            IsOverridingDefaultConfGroupValue = false,
                            DefaultConfGroupValue = attr.Value!
                        };
                    }
                    else
                    {
                        // Every field comes from the custom attribute except
                        // DefaultConfGroupValue, which keeps the default set's value so both can
                        // be shown side by side. Tracing the earlier example: Value is "8080",
                        // DefaultConfGroupValue is "80" and the flag is true. The flag is set
                        // whenever a non-null custom value exists, even if it equals the default.
                        return new ConfAttributeOutputDto
                        {
                            Id = overridingConfAttr.Id,
                            TargetSoftware = overridingConfAttr.TargetSoftware,
                            ConfigurationSection = overridingConfAttr.ConfigurationSection,
                            ConfigurationSectionOrder = overridingConfAttr.ConfigurationSectionOrder,
                            ConfigurationSubSection = overridingConfAttr.ConfigurationSubSection,
                            ConfigurationSubSectionOrder = overridingConfAttr.ConfigurationSubSectionOrder,
                            DisplayName = overridingConfAttr.DisplayName,
                            DisplayOptions = overridingConfAttr.DisplayOptions,
                            Type = overridingConfAttr.Type,
                            Key = overridingConfAttr.Key,
                            Value = overridingConfAttr.Value!,
                            Order = overridingConfAttr.Order,
                            IsDefault = overridingConfAttr.IsDefault,
                            IsTemplate = overridingConfAttr.IsTemplate,
                            IsOverridingDefaultConfGroupValue = true,
                            DefaultConfGroupValue = attr.Value!
                        };
                    }
                }).ToList()));
            }
        }
        catch (Exception e)
        {
            // Failures in either projection or in the nested calls are reported here with the
            // requested set id in the message.
            _logger.LogError("Error in GetInheritedConfAttributesAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(false, ResponseStatus.BackendError, "Unexpected error encountered while getting ConfAttributes for ConfSetId: " + confSetId.ToString());
        }
    }
    /// <summary>   
    /// Get the latest ConfSet of the Default Config Group for a given ConfSet Id.
    /// </summary>
    /// <param name="confSetId"></param>
    /// <returns></returns>
    private async Task<ServiceResponse<ConfSet>> GetDefaultConfGroupLatestConfSetAsync(long confSetId)
    {
        try
        {
            _logger.LogDebug($"Running GetDefaultConfGroupLatestConfSetAsync with confSetId: {confSetId}");
            // The include chain loads every group of the set's cluster and every set of those
            // groups, so the Default group and its versions can be searched in memory below.
            var confSet = await _dbcontext.ConfSets
                .Where(cs => cs.Id == confSetId)
                .Include(cs => cs.ConfGroup)
                    .ThenInclude(cg => cg.Cluster)
                        .ThenInclude(c => c.ConfGroups)
                            .ThenInclude(cg => cg.ConfSets)
                .FirstOrDefaultAsync();
            if (confSet == null)
            {
                _logger.LogError($"ConfSet with Id: {confSetId} not found.");
                return new ServiceResponse<ConfSet>(false, ResponseStatus.NotFound, $"ConfSet with Id: {confSetId} not found.");
            }
            _logger.LogDebug($"ConfSet found with version: {confSet.Version}");

            // The null-conditional chain turns a missing group, cluster or group list into the
            // same NotFound result as a cluster with no group named "Default". If several groups
            // share that name, the first one loaded is used.
            var confGroup = confSet.ConfGroup?.Cluster?.ConfGroups?.Where(cg => cg.Name == "Default").FirstOrDefault();
            if (confGroup == null)
            {
                _logger.LogError($"Default Config Group for ConfSet with Id: {confSetId} not found.");
                return new ServiceResponse<ConfSet>(false, ResponseStatus.NotFound, $"Default Config Group for ConfSet with Id: {confSetId} not found.");
            }
            // Picks the highest Version, for example 3 out of versions 1, 3 and 2. A Default group
            // with no sets gives null and the NotFound result below.
            var latestConfSet = confGroup.ConfSets.OrderByDescending(cs => cs.Version).FirstOrDefault();
            if (latestConfSet == null)
            {
                _logger.LogError("Default Config Group latest ConfSet not found.");
                return new ServiceResponse<ConfSet>(false, ResponseStatus.NotFound, "Default Config Group latest ConfSet not found.");
            }
            _logger.LogDebug($"Default Config Group latest ConfSet found with version: {latestConfSet.Version} and Id: {latestConfSet.Id}");
            _logger.LogDebug("Exiting GetDefaultConfGroupLatestConfSetAsync successfully");
            return new ServiceResponse<ConfSet>(true, ResponseStatus.Ok, latestConfSet);

        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetDefaultConfGroupLatestConfSetAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ConfSet>(false, ResponseStatus.BackendError, "Unexpected error encountered while getting Default ConfGroup Latest ConfSet for ConfSetId: " + confSetId.ToString());
        }
    }

    /// <summary>
    /// Given a TargetSoftwares and ConfigurationProfiles, get the default ConfAttributes of the Default ConfSet.
    /// </summary>
    /// <param name="targetSoftwares"></param>
    /// <param name="configurationProfiles"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesAsync(ICollection<TargetSoftware> targetSoftwares, ICollection<ConfigurationProfile> configurationProfiles)
    {
        try
        {
            // The doubled braces make the interpolated string contain literal
            // {targetSoftwaresNames} and {configurationProfiles} placeholders, which the logger
            // fills in order from the two joined strings that follow.
            _logger.LogDebug($"Running GetDefaultConfAttributesAsync with targetSoftwares: {{targetSoftwaresNames}} and configuration profiles: {{configurationProfiles}}.",
            string.Join(",", targetSoftwares.Select(x => x.Name)),
            string.Join(",", configurationProfiles.Select(cp => cp.Id + ":" + cp.Name).ToList()));

            // Both Contains calls run on in-memory collections, so EF Core sends the software
            // names and profile ids as value lists in the query. An empty collection matches no
            // rows. The filter is not limited to any ConfSet: it returns every attribute flagged
            // IsDefault that passes both filters.
            var confAttributes = await _dbcontext.ConfAttributes
            .Where(ca => ca.IsDefault
            && targetSoftwares.Select(ts => ts.Name).Contains(ca.TargetSoftware)
            && configurationProfiles.Select(cp => cp.Id).Contains(ca.ConfigurationProfile.Id))
            .Include(ca => ca.ConfigurationProfile)
            .ToListAsync();
            _logger.LogDebug("Exiting GetDefaultConfAttributesAsync successfully");
            // An empty result still counts as success with Ok; callers must check the list's count
            // themselves.
            return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.Ok, confAttributes);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetDefaultConfAttributesAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            // Errors from building the log arguments or from running the query both end here as
            // BackendError.
            return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieve default Configuration Attributes for targetSoftwares: " + targetSoftwares?.ToString() );
        }
    }
}
