/*
 * Reads and creates configuration attribute records through an injected EF Core context, returning
 * every result, including failures, as a ServiceResponse instead of letting exceptions escape.
 * Lookups by id also load each attribute's ConfigurationProfile. A non-default attribute can only
 * be created by copying the default attribute with the same key in the same profile, then
 * attaching the caller's value and ConfSet. Each method logs its entry at debug level. On any
 * exception it logs the message as an error, logs the full exception at debug level, and returns a
 * BackendError status.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;
public class ConfAttributeService : IConfAttributeService
{
    /// <summary>
    /// The same context instance serves every method, so CreateConfAttributeAsync queries the
    /// template and saves the copy through one change tracker.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly ILogger<ConfAttributeService> _logger;
    public ConfAttributeService(BrameRixContext dbcontext, ILogger<ConfAttributeService> logger)
    {
        _dbcontext = dbcontext;
        _logger = logger;
    }

    /// <summary>
    /// Returns ConfAttribute with Id
    /// </summary>
    public async Task<ServiceResponse<ConfAttribute>> GetConfAttributeAsync(long id)
    {
        try
        {
            _logger.LogDebug($"running GetConfAttributeAsync with Id: {id}");
            // The Include fills the ConfigurationProfile navigation on the returned attribute, so
            // callers can read the profile without a second query.
            ConfAttribute? confAttribute = await _dbcontext.ConfAttributes
            .Where(ca => ca.Id == id)
            .Include(ca => ca.ConfigurationProfile)
            .FirstOrDefaultAsync();
            // A missing row still returns a success flag of true, with status NotFound, so callers
            // must check the status and not only the flag.
            if (confAttribute == null)
            {
                _logger.LogWarning($"Config Attribute with Id: {id} was not found.");
                return new ServiceResponse<ConfAttribute>(true, ResponseStatus.NotFound, $"Config Attribute with Id: {id} was not found.");
            }

            _logger.LogDebug("Exiting GetConfAttributeAsync successfully.");
            return new ServiceResponse<ConfAttribute>(true, ResponseStatus.Ok, confAttribute);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetConfAttributeAsync: " + ex.Message);
            _logger.LogDebug($"{ex.ToString()}");
            // The returned message hides the exception details, which appear only in the two log
            // entries above.
            return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving config attribute.");
        }
    }

    /// <summary>
    /// Returns ConfAttributes that are categorized as [isDefault:True] for the ConfigurationProfiles of the passed TargetSoftwareSettings 
    /// </summary>
    public async Task<ServiceResponse<List<ConfAttribute>>> GetDefaultSettingsAsync(ICollection<TargetSoftware> targetSoftwares, ICollection<TargetSoftwareSettings> targetSoftwareSettings)
    {
        try
        {
            // Names are comma-joined only for the log. A setting whose configurationProfile is
            // null would throw here, and the catch below would handle it.
            _logger.LogDebug("running GetDefaultSettingsAsync with targetSoftwares: {targetSoftwaresNames} and target targetSoftwareSettings: {targetSoftwareSettings}", String.Join(",", targetSoftwares.Select((x) => x.Name)), String.Join(",", targetSoftwareSettings.Select((x) => x.configurationProfile.Name)));
            // The profile ids taken from the settings become a membership filter. SelectMany then
            // flattens all matching profiles' attributes into one list, and only the IsDefault
            // ones are kept. For example, settings for profiles 3 and 5, with four and two
            // defaults, give six attributes. An empty settings collection matches no profile and
            // returns an empty list with status Ok.
            List<ConfAttribute> defaultConfigAttributes =
            // Get all ConfigurationProfiles 
            await _dbcontext.ConfigurationProfiles
            // .AsNoTracking() is used to ensure that EF does not track these entities. This will allow them to be added to another context (_dbcontext).
           .AsNoTracking()
                .Where(cp => targetSoftwareSettings.Select(tss => tss.configurationProfile.Id).Contains(cp.Id))
            .Include(cp => cp.ConfAttributes)
                // Include the ConfAttributes for the ConfigurationProfiles
                .ThenInclude(ca => ca.ConfigurationProfile)
                //Include the embedded ConfigurationProfile for the ConfAttributes
                .SelectMany(cp => cp.ConfAttributes)
            // Reach into the ConfigurationProfile->ConfAttribute collection and filter which ConfAttributes are included
            // Filter based off parent ConfigurationProfile and IsDefault==true
            .Where(ca => ca.IsDefault == true)
            .ToListAsync();
            _logger.LogDebug("{defaultConfingAttributesCount} default config attributes where found for targetSoftwares: {targetSoftwaresNames}", defaultConfigAttributes.Count, String.Join(",", targetSoftwares.Select(x => x.Name)));

            _logger.LogDebug("Exiting GetDefaultSettingsAsync successfully.");
            return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.Ok, defaultConfigAttributes);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetDefaultSettingsAsync: " + ex.Message);
            _logger.LogDebug($"{ex.ToString()}");
            return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving default settings.");
        }
    }
    /// <summary>
    /// Creates new ConfAttribute and adds it to the specified TargetSoftware and confset
    /// </summary>


    public async Task<ServiceResponse<ConfAttribute>> CreateConfAttributeAsync(string key, string value, long configurationProfileId, ConfSet confSet)
    {
        try
        {
            // Values longer than 20 characters are cut to 20 plus "..." so that long values do not
            // flood the log.
            _logger.LogDebug("running CreateConfAttributeAsync with key: {Key} ,value: {Value} ,confSet Id: {confSetId}", key, value.Length > 20 ? value.Substring(0, 20) + "..." : value, confSet.Id);
            // The template must match the profile id and key and be marked IsDefault. A key that
            // exists in that profile only as non-default rows is not found.
            ConfAttribute? confAttribute = await _dbcontext.ConfAttributes
               .Where((attr) => attr.ConfigurationProfile.Id == configurationProfileId && attr.Key == key && attr.IsDefault == true)
               .Include(ca => ca.ConfigurationProfile)
               .FirstOrDefaultAsync();


            // A missing template is treated as a caller error: the success flag is false and the
            // status is BadRequest, unlike the NotFound result in GetConfAttributeAsync.
            if (confAttribute == null)
            {
                _logger.LogError("No default ConfAttribute found for Key: {Key}", key);
                return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BadRequest, $"No default ConfAttribute found for Key: " + key);
            }

            // Every descriptive field is copied from the default, and Value and ConfSet come from
            // the caller. IsDefault is forced to false so the copy is never matched as a template
            // by the query above or by GetDefaultSettingsAsync. The profile reference is the
            // tracked instance loaded through the Include, so EF links the copy to the existing
            // profile.
            ConfAttribute newConfAttribute = new ConfAttribute
            {
                TargetSoftware = confAttribute.TargetSoftware,
                ConfigurationSection = confAttribute.ConfigurationSection,
                ConfigurationSectionOrder = confAttribute.ConfigurationSectionOrder,
                ConfigurationSubSection = confAttribute.ConfigurationSubSection,
                ConfigurationSubSectionOrder = confAttribute.ConfigurationSubSectionOrder,
                DisplayName = confAttribute.DisplayName,
                DisplayOptions = confAttribute.DisplayOptions,
                Type = confAttribute.Type,
                Key = confAttribute.Key,
                Value = value,
                Order = confAttribute.Order,
                IsDefault = false,
                IsTemplate = confAttribute.IsTemplate,
                ConfSet = confSet,
                ConfigurationProfile = confAttribute.ConfigurationProfile
            };
            _logger.LogDebug($"Adding new config attribute with Key: {newConfAttribute.Key} and Value: {newConfAttribute.Value.Substring(0, Math.Min(20, newConfAttribute.Value.Length))}{(newConfAttribute.Value.Length > 20 ? "..." : "")}");

            // AddAsync only stages the entity. Nothing is written until SaveChangesAsync, and a
            // failure there goes to the catch below.
            await _dbcontext.ConfAttributes.AddAsync(newConfAttribute);
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting CreateConfAttributeAsync successfully.");
            return new ServiceResponse<ConfAttribute>(true, ResponseStatus.Ok, $"Config attribute was created.", newConfAttribute);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in CreateConfAttributeAsync: " + ex.Message);
            _logger.LogDebug($"{ex.ToString()}");
            return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BackendError, $"Unexpected error encountered while creating new attribute.");
        }

    }

}
