using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;


namespace BrameRix.Services.ConfGroupService
{
 public partial class ConfGroupService : IConfGroupService
 {
  public async Task<ServiceResponse<bool>> UpdateConfGroupSettingsAsync(long confGroupId, UpdateConfGroupSettingsInputDto input)
  {
   try
   {
    _logger.LogDebug("running UpdateConfGroupSettingsAsync on ConfGroupId: {ConfGroupId}", confGroupId);
    _logger.LogTraceIfDebugBuild("changedTargetSoftwaresSettings: {ChangedTargetSoftwaresSettings}", input.ChangedTargetSoftwaresSettings);

    ConfGroup? confGroup = await _dbcontext.ConfGroups
     .Where(cg => cg.Id == confGroupId)
     // important to get cluster and confgorups in cluster for later to set needsConfigUpdate flag
     .Include(cg => cg.Cluster) // get cluster
      .ThenInclude(c => c.ConfGroups) // and all confgroups in cluster
      .ThenInclude(cg => cg.Hosts) // and their hosts, for later to set the needsconfigupdate flag
      .Include(cg => cg.Cluster).ThenInclude(c => c.ConfigurationProfiles) // and all specific config profiles for this cluster/targetsoftware combination.
     .Include(cg => cg.ConfSets) // we get list of confsets to later get list of config attributes out of them.

    .FirstOrDefaultAsync();

    if (confGroup == null)
    {
     _logger.LogError("ConfGroup with Id: {ConfGroupId} not Found.", confGroupId);
     return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"ConfGroup with Id: {confGroupId} not Found.");
    }
    _logger.LogDebug("Config Group found with Name: {Name}", confGroup.Name);

    //2. Check if the Cluster exists and valid

    if (confGroup.Cluster == null)
    {
     _logger.LogError("Cluster of Config Group {Name} not found.", confGroup.Name);
     return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not Found.");
    }
    _logger.LogDebug("Cluster found with Name: {Name}", confGroup.Cluster.Name);

    // now get latest confSet
    ConfSet? confSetLatest = await _dbcontext.ConfSets.Where(cs => cs.ConfGroup.Cluster.Id == confGroup.Cluster.Id)
     .OrderByDescending(cs => cs.Version)
     .FirstOrDefaultAsync();

    if (confSetLatest == null)
    {
     _logger.LogError("latest ConfSet of Cluster {Name} not found.", confGroup.Cluster.Name);
     return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"latest ConfSet of Cluster {confGroup.Cluster.Name} not found.");
    }

    _logger.LogDebug("latest ConfSet in cluster has version: {Version}", confSetLatest.Version);

    ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();

    // create a new ConfSet for this Cluster
    ConfSet confSetNew = new()
    {
     // all with null are null on purpose!
     Notes = input.Notes,
     ConfGroup = confGroup,
     Version = confSetLatest.Version + 1,
     CreatedBy = loggedInUser.Data.UserName,
     CreatedAt = _dateTimeProvider.UtcNow
    };
    _logger.LogDebug("adding new ConfSet with version: {Version}", confSetLatest.Version + 1);

    await _dbcontext.ConfSets.AddAsync(confSetNew);

    // now add all changed attributes
    // first, lets get all config attributes for the relevant targetsoftwares of this cluster
    ServiceResponse<List<ConfAttribute>> defaultConfAttributeListResponse = await _confSetService.GetDefaultConfAttributesAsync(confGroup.Cluster.TargetSoftwares, confGroup.Cluster.ConfigurationProfiles);

    if (!defaultConfAttributeListResponse.Success)
    {
     _logger.LogError("could not get the default Config Attribute list for the targetSoftware: {TargetSoftwaresNames}"
     , string.Join(", ", confGroup.Cluster.TargetSoftwares.Select(x => x.Name)));
     _logger.LogError(defaultConfAttributeListResponse.ErrorSummary);
     return new ServiceResponse<bool>(false
      , defaultConfAttributeListResponse.StatusCode
      , $"could not get the default Config Attribute list for the targetSoftware: {string.Join(",", confGroup.Cluster.TargetSoftwares.Select(x => x.Name))}"
      + $", Description: {defaultConfAttributeListResponse.ErrorSummary}");
    }

    // next, create a simple dictionary with all the changed attributes with name and value
    _logger.LogDebug("creating the list of updated config attributes");
    List<(string Key, string Value)> changedAttributesNameValueList = [];

    foreach (var a in input.ChangedTargetSoftwaresSettings.EnumerateObject())
    {
     _logger.LogDebug("adding attributes {Name} with value: {Value}", a.Name, a.Value.ToString());
     changedAttributesNameValueList.Add((a.Name, a.Value.ToString()));
    }
    _logger.LogDebug("linking the Config attributes with ConfSet");

    // loop through the full list and save if from changed list is different
    foreach (ConfAttribute attr in defaultConfAttributeListResponse.Data)
    {
     _logger.LogDebug("working on attribute {Key}", attr.Key);

     // return a tuple if found, if not, null
     (string Key, string Value) attrPair = changedAttributesNameValueList.FirstOrDefault(a => a.Key == attr.Key);

     // if current config group is "Default" config group, the confset of attributes need to be 100% (all of the attributes need to be supplied from TargetSoftware)
     // so change either all CgAttributes or Default Attributes if CgAttribute wasn't supplied
     if (confGroup.Name == "Default")
     {
      if (attrPair.Key != null) // item found in changedAttributeList
       {
       // add the attribute with new value
       ServiceResponse<ConfAttribute> ca = await _confAttributeService.CreateConfAttributeAsync(attrPair.Key, attrPair.Value,
       attr.ConfigurationProfile.Id, confSetNew, false);
       if (!ca.Success) return new ServiceResponse<bool>(false, ca.StatusCode, ca.ErrorSummary);

       _logger.LogDebug("added new Config attribute to the Default Config Group from the updated list with Key {Key}, Value: {Value}",
        attrPair.Key, attrPair.Value.Substring(0, Math.Min(20, attrPair.Value.Length)) + (attrPair.Value.Length > 20 ? "..." : ""));
      }
      else // was not found in changedAttribtesList; so add default
      {
       // add the attribute as is without changing value from default, since this is the default config group
       ServiceResponse<ConfAttribute> ca = await _confAttributeService.CreateConfAttributeAsync(attr.Key,
         attr.Value, attr.ConfigurationProfile.Id, confSetNew, false);
       if (!ca.Success) return new ServiceResponse<bool>(false, ca.StatusCode, ca.ErrorSummary);
       _logger.LogDebug("added new Config attribute to the Default Config Group from the default list with Key {Key}, Value: {Value}",
        attr.Key, attr.Value.Substring(0, Math.Min(20, attr.Value.Length)) + (attr.Value.Length > 20 ? "..." : ""));
      }
     }
     else // a custom config grou is being changed, so always only add the changed attributes. the rest is then looked up at runtime
     {
      // check if attribute was found in changedAttributeList of a given confgroup
      if (attrPair.Key != null)
      {
       // add the attribute with new value
       ServiceResponse<ConfAttribute> ca = await _confAttributeService.CreateConfAttributeAsync(attrPair.Key, attrPair.Value,
        attr.ConfigurationProfile.Id, confSetNew, false);
       if (!ca.Success) return new ServiceResponse<bool>(false, ca.StatusCode, ca.ErrorSummary);
       _logger.LogDebug("added new Config attribute to custom Config Group \"{Name}\" from the updated list with Key {Key}, Value: {Value}",
        confGroup.Name, attrPair.Key, attrPair.Value.Substring(0, Math.Min(20, attrPair.Value.Length)) + (attrPair.Value.Length > 20 ? "..." : ""));
      }
     }
    }

    // now get the current hosts in the DB for the cluster and check other ones that this item exists in the db and if the needsConfigUpdate flag isn't set, set it.
    // this later indicates that those hosts/confgroups that got a new confset need to be updated on the firewalls.

    if (confGroup.Name == "Default")
    {
     List<Host> Hosts = [.. confGroup.Cluster.ConfGroups.SelectMany(cg => cg.Hosts)]; // all Hosts

     _logger.LogDebug("setting NeedsConfigUpdate flag on all cluster hosts since change is in the Default Config Group: {Fqdns}", string.Join(", ", Hosts.Select(x => x.FQDN)));
     Hosts.ForEach(host => { host.NeedsConfigUpdate = true; });
    }
    else
    {
     _logger.LogDebug("setting NeedsConfigUpdate flag on Config Group {ConfGroupName} hosts: {Fqdns}", confGroup.Name, string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
     confGroup.Hosts.ToList().ForEach(host => { host.NeedsConfigUpdate = true; });
    }
    _logger.LogDebug("saving all changed to database");
    await _dbcontext.SaveChangesAsync();
    _logger.LogDebug("Exiting UpdateConfGroupSettingsAsync successfully.");
    return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
   }
   catch (Exception ex)
   {
    _logger.LogError(ex, "Error in UpdateConfGroupSettingsAsync: {Message}", ex.Message);
    _logger.LogDebug(ex.ToString());
    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating config group settings.");
   }
  }
 }
}
