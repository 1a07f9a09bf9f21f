/*
 * Manages the stored configuration of the application through one Entity Framework context: threat
 * feeds, exports, API keys and name/value application settings, plus license details read from an
 * injected license state. Every public method follows the same pattern. It logs entry and looks up
 * rows. It validates input and returns BadRequest or NotFound early. It then changes entities and
 * calls SaveChangesAsync once. Any exception is caught, logged and returned as a BackendError
 * response instead of being thrown. Updates pair each assignment with an IsModified flag, which
 * forces that column into the UPDATE even when its value did not change. Feed rows carry download
 * state: SetFeedAsUpdatedAsync, SetFeedStatusAsync and UpdateFeedAsync write it, and
 * GetOutdatedFeedsAsync reads it to pick the feeds that are due.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Text.Json;
using static BrameRix.Models.FeedFormatSettings;
using System.Linq.Expressions;

namespace BrameRix.Services.SettingsService;

/// <summary>
/// Service for managing settings in the BrameRix application.
/// </summary>
/// <param name="dbcontext"></param>
/// <param name="options"></param>
/// <param name="dateTimeProvider"></param>
/// <param name="logger"></param>
/// <param name="licenseState"></param>
public class SettingsService(BrameRixContext dbcontext, IOptions<AppConfig> options, IDateTimeProvider dateTimeProvider, ILogger<SettingsService> logger, ILicenseState licenseState) : ISettingsService
{
    /// <summary>
    /// One context instance is shared by all methods. Read-only queries use AsNoTracking. Rows that
    /// are changed or removed are loaded tracked so that the single SaveChangesAsync at the end of
    /// each method can write them.
    /// </summary>
    private readonly BrameRixContext _dbcontext = dbcontext;
    private readonly AppConfig _appConfig = options.Value;
    /// <summary>
    /// Used only by GetLicenseDetailsAsync, which maps it to the output DTO and then adds version
    /// data to it.
    /// </summary>
    private readonly ILicenseState _licenseState = licenseState;
    /// <summary>
    /// Every timestamp this class writes comes from this provider: CreatedAt, UpdatedAt,
    /// LastSuccessfulUpdate and LastSuccessfulCheck. So does the MinValue used to reset a disabled
    /// feed and the current time in the outdated-feeds query, so all of them follow one clock.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider = dateTimeProvider;
    private readonly ILogger<SettingsService> _logger = logger;

    /// <summary>
    /// Creates new export.
    /// </summary>
    /// <param name="input">The input data.</param>
    /// <returns>The created export.</returns>
    public async Task<ServiceResponse<ExportOutputDto>> AddExportAsync(ExportInputDto input)
    {
        // Any exception from the lookups, from SaveChangesAsync, or from input.IsEnabled.Value
        // when IsEnabled is null (an InvalidOperationException) lands in the catch below. The
        // method then returns BackendError instead of propagating the exception to the caller.
        try
        {
            // log
            _logger.LogDebug("Running AddExportAsync with export name: {Name}", input.Name);

            // if an export with the same name already exist inform the client
            Export? export = await _dbcontext.Exports.AsNoTracking().FirstOrDefaultAsync(c => c.Name.ToLower() == input.Name.ToLower(), default);
            // Both sides are lowered before comparing, so "Daily IOCs" and "daily iocs" count as
            // the same export name. The rejection message shows the stored spelling, not the
            // spelling the client sent.
            if (export is not null)
            {
                // log
                _logger.LogWarning("Export with the same name \"{ExportName}\" already exists, please choose another name.", export.Name);

                // return
                return new(false, ResponseStatus.BadRequest, "Export with the same name \"" + export.Name + "\" already exists, please choose another name.");
            }

            // check the export settings
            if(input.OutputFormat == ExportOutputFormat.IOCsAsSuricataRules)
            {
                // Only the Suricata rules output format needs a starting SID. For any other
                // format, Settings may be null or lack SidRangeStart and the export is still
                // saved. A null Settings short-circuits the || before SidRangeStart is read, so it
                // cannot throw here.
                if(input.Settings is null 
                    || input.Settings.SidRangeStart is null)
                {
                    // log
                    _logger.LogWarning("SidRangeStart is not set in export settings.");
                    // return
                    return new(false, ResponseStatus.BadRequest, "SidRangeStart is not set in export settings.");
                }
            }

            // log
            _logger.LogDebug("adding new export with name: {Name}.", input.Name);

            // add the new export
            Export newExport = new()
            {
                Name = input.Name,
                Description = input.Description,
                IsEnabled = input.IsEnabled.Value,              
                AuthKey = input.AuthKey,
                Type = input.Type,
                OutputFormat = input.OutputFormat,
                Settings = input.Settings,
                CreatedAt = _dateTimeProvider.UtcNow,
                UpdatedAt = _dateTimeProvider.UtcNow
            };

            // save the new export to the database
            await _dbcontext.Exports.AddAsync(newExport);
            // A single save inserts the row. The DTO returned below is mapped from the in-memory
            // entity that was just added, not re-read from the database.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Export: ({Name}) was added.", input.Name);
            _logger.LogDebug("Exiting AddExportAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, newExport.ToDto());

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in AddExportAsync: {Msg}", ex.Message);
            // The full exception text, stack trace included, goes only to the debug log. The
            // response message names the export but not the cause.
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while adding new export with name: " + input.Name + ".");
        }

    }

    /// <summary>
    /// Add new feed to database.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> AddNewFeedAsync(addNewFeedInputDto input)
    {
        // The checks run in this order: MISP feed URL normalisation, duplicate name or URL, paging
        // fields for MISP API and TAXII, then the deployment template for custom Rules feeds. The
        // first failure returns before anything is written.
        try
        {
            // log
            _logger.LogDebug("Running AddNewFeedAsync with feed name: {Name}", input.Name);

            // in case of MISP Feed, add "/" at the end of the URL if its missing
            if (input.Type == FeedType.MISP_Feed)
                input.Url = input.Url.TrimEnd('/') + "/";

            // if a feed with the same name or URL already exist, return an error
            Feed? add = await _dbcontext.Feeds.AsNoTracking().FirstOrDefaultAsync(f => f.Name.ToLower() == input.Name.ToLower() || f.Url == input.Url);
            if (add is not null)
            {
                // log
                _logger.LogWarning("Feed with the same Name or URL already exists.");

                // return
                return new(false, ResponseStatus.BadRequest, "Feed with the same Name or URL already exists.");
            }

            // if feed type is MISP or TAXII, check if the items per page and initial download range days are set
            if(input.Type == FeedType.MISP_API || input.Type == FeedType.TAXII)
            {
                // This requirement applies only to MISP API and TAXII feeds. For those two types,
                // the null fallbacks in the initializer below (10000 items per page, 0 range days)
                // never take effect. They only fill these fields for the other feed types.
                if(input.ItemsPerPage is null)
                    return new(false, ResponseStatus.BadRequest, "Items Per Page is required for MISP API and TAXII feeds.");

                if (input.InitialDownloadRangeDays is null)
                    return new(false, ResponseStatus.BadRequest, "Initial Download Range Days is required for MISP API and TAXII feeds.");
            }

            // Validate DeploymentTemplate for IDS Rules
            IdsRuleDeploymentTemplate? template = null;
            // A template is looked up only for a Rules feed in Custom mode. For every other
            // combination, template stays null and the DeploymentTemplateId expression in the
            // initializer also yields null.
            if (input.Type == FeedType.Rules && input.DeploymentMode == DeploymentMode.Custom)
            {
                // Only the Id of the supplied template object is used. The template must already
                // exist as a row, because the feed stores just its id.
                if (input.DeploymentTemplate is null)
                    return new(false, ResponseStatus.BadRequest, "Deployment template is required when deployment mode is Custom.");

                template = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == input.DeploymentTemplate.Id);

                // NotFound rather than BadRequest: the request is well formed but points at a
                // template id that has no row.
                if (template is null)
                    return new(false, ResponseStatus.NotFound, $"Deployment template with ID {input.DeploymentTemplate.Id} was not found.");
            }
            
            // log
            _logger.LogDebug("adding new feed with name: {Name} and URL: {Url}.", input.Name, input.Url);

            // add the new feed
            Feed newFeed = new()
            {                
                CodeName = "custome_feed_" + Guid.NewGuid().ToString("n").Substring(0, 8), // add the prefix "custome_feed_" to avoid conflict with built-in feeds 
                Name = input.Name,
                Description = "Custom feed.", // all custom feed should have a default description
                Url = input.Url,
                IgnoreTlsErrors = input.IgnoreTlsErrors.Value,                
                Status = FeedStatus.Enabled,
                Type = input.Type,
                FormatSettings = input.Type == FeedType.Rules 
                                 ? new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text } 
                                 : input.FormatSettings,
                Software = input.Type == FeedType.Rules ? IDSSoftware.Suricata : IDSSoftware.All,
                UpdateFrequency = input.UpdateFrequency,
                AuthData = input.AuthData,
                StatusForNewRule = input.StatusForNewRule,
                StatusForNewRuleRev = input.StatusForNewRuleRev,
                StatusForCurrentRuleRev = input.StatusForCurrentRuleRev,
                ImportOldRuleRev = input.ImportOldRuleRev,
                DeploymentMode = input.Type == FeedType.Rules
                                 ? input.DeploymentMode
                                 : DeploymentMode.Default,
                DeploymentTemplateId = (input.Type == FeedType.Rules && input.DeploymentMode == DeploymentMode.Custom)
                                 ? template?.Id
                                 : null,
                IndicatorsScore = input.IndicatorsScore,
                ExpireIndicatorsAfter = input.ExpireIndicatorsAfter,
                InitialDownloadRangeDays = input.InitialDownloadRangeDays is null ? 0 : input.InitialDownloadRangeDays.Value,
                ItemsPerPage = input.ItemsPerPage is null ? 10000 : input.ItemsPerPage.Value,
                InitialDownloadStatus = InitialDownloadStatus.NotStarted,
                Order = (await _dbcontext.Feeds.AsNoTracking().OrderByDescending(f => f.Order).FirstAsync()).Order + 10,
                CreatedAt = _dateTimeProvider.UtcNow,
                UpdatedAt = _dateTimeProvider.UtcNow,
            };
            // Notes on the values built above. CodeName is "custome_feed_" plus the first 8 of the
            // 32 hex digits of a new Guid; DeleteFeedAsync checks this prefix before allowing a
            // delete. Rules feeds always get Text format and Suricata software, whatever the input
            // says. Other types keep the input FormatSettings and get All, and non-Rules feeds are
            // forced to DeploymentMode.Default. Order is the current highest Order plus 10, so a
            // top value of 40 gives 50.
            await _dbcontext.Feeds.AddAsync(newFeed);
            // The Order lookup in the initializer uses FirstAsync. With an empty Feeds table it
            // throws before this point and the method returns BackendError. A new feed is always
            // Enabled, with InitialDownloadStatus NotStarted and no saved download position.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Feed: ({Name}) was added.", input.Name);
            _logger.LogDebug("Exiting AddNewFeedAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in AddNewFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while adding new feed with name: " + input.Name + ".");
        }
    }
    
    /// <summary>
    /// Create a new API key.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ApiKeyOutputDto?>> CreateApiKeyAsync(CreateApiKeyInputDto input)
    {
        // Two lookups run before the insert: first the name, compared after lowering, then the
        // value, compared as given. When both collide, only the name error is reported, because
        // the method returns at the first match.
        try
        {
            // log
            _logger.LogDebug("Running CreateApiKeyAsync with API Key name: {Name}", input.Name);

            // check if a key with the same name already exist
            var key = await _dbcontext.ApiKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Name.ToLower() == input.Name.ToLower());
            if (key is not null)
            {
                // log
                _logger.LogWarning("API Key with the same name ({Name}) already exists, please choose another name.", key.Name);

                // return
                return new(false, ResponseStatus.BadRequest, "API Key with the same name (" + key.Name + ") already exists, please choose another name.");
            }

            // check if a key with the same value already exist
            key = await _dbcontext.ApiKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Value == input.Value);
            // Unlike the name message, the duplicate-value message shows neither the value nor
            // which key holds it.
            if (key is not null)
            {
                // log
                _logger.LogWarning("API Key with the same value already exists, please choose another value.");

                // return
                return new (false, ResponseStatus.BadRequest, "API Key with the same value already exists, please choose another value.");
            }

            // log
            _logger.LogDebug("adding new API Key with name: {Name}.", input.Name);

            // add the new api key
            var newApiKey = new ApiKey
            {
                Name = input.Name,
                Value = input.Value,
                IsEnabled = input.IsEnabled.Value,  
                CreatedAt = _dateTimeProvider.UtcNow,
                UpdatedAt = _dateTimeProvider.UtcNow
            };

            // save the new api key to the database
            await _dbcontext.ApiKeys.AddAsync(newApiKey);
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("API Key: ({Name}) was added.", input.Name);
            _logger.LogDebug("Exiting CreateApiKeyAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, newApiKey.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in CreateApiKeyAsync with id: {Name}: {Msg}", input.Name, ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ApiKeyOutputDto?>(false, ResponseStatus.BackendError, "Unexpected error encountered while creating API Key with Name: " + input.Name + " ");
        }
    }
     
    /// <summary>
    /// Delete an API key by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> DeleteApiKeyAsync(long id)
    {
        // FindAsync returns the entity if the context already tracks it, otherwise it queries and
        // tracks the row. Remove needs a tracked entity, which this provides.
        try
        {
            // log
            _logger.LogDebug("Running DeleteApiKeyAsync with id: {Id}", id);


            // get the api key 
            ApiKey? dbApiKey = await _dbcontext.ApiKeys.FindAsync(id);
            if (dbApiKey is null)
            {
                // log 
                _logger.LogWarning("Could not find API Key with id: {Id}", id);

                // return 
                return new(false, ResponseStatus.NotFound, $"Could not find API Key with id: {id}");
            }

            // log
            _logger.LogDebug("Deleting API Key with id: {Id}.", id);

            // delete the api key
            _dbcontext.ApiKeys.Remove(dbApiKey);
            // The name is logged after the delete from the in-memory entity, which keeps its
            // property values after SaveChangesAsync has removed the row.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("API Key: ({Name}) was Deleted.", dbApiKey.Name);
            _logger.LogDebug("Exiting DeleteApiKeyAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in DeleteApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting API Key with id: {id} ");
        }
    }

    /// <summary>
    /// Delete an export by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> DeleteExportAsync(long id)
    {
        try
        {
            // log
            _logger.LogDebug("Running DeleteExportAsync with id: {Id}", id);


            // get the export 
            Export? export = await _dbcontext.Exports.FindAsync(id);
            if (export is null)
            {
                // log 
                _logger.LogWarning("Could not find export with id: {Id}", id);

                // return 
                return new(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
            }

            // log
            _logger.LogDebug("Deleting export with id: {Id}.", id);

            // delete the export
            _dbcontext.Remove(export);
            // The untyped Remove resolves the entity set from the runtime type, so this deletes
            // from Exports just as ApiKeys.Remove deletes from API keys.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Export: ({Name}) was Deleted.", export.Name);
            _logger.LogDebug("Exiting DeleteExportAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in DeleteExportAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting export with id: {id}.");
        }
    }

    /// <summary>
    /// Delete a feed by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> DeleteFeedAsync(long id)
    {
        try
        {
            // log
            _logger.LogDebug("Running DeleteFeedAsync with id: {Id}", id);

            // get the feed 
            Feed? feed = await _dbcontext.Feeds.FirstOrDefaultAsync(f => f.Id == id); 
            // The feed is loaded tracked because Remove below needs it. After the null check, only
            // feeds whose CodeName starts with "custome_feed_" can be removed; AddNewFeedAsync
            // gives that prefix to every feed it creates. Any other CodeName gets BadRequest and
            // the row stays.
            if (feed is null)
            {
                // log 
                _logger.LogWarning("Could not get feed with id: {Id}", id);

                // return 
                return new(false, ResponseStatus.NotFound, $"Could not get feed with id: {id}");
            }


            // Check if it's a built-in feed
            if (!feed.CodeName.StartsWith("custome_feed_"))
            {
                // log 
                _logger.LogDebug("You can not delete a built-in feed.");

                // return 
                return new(false, ResponseStatus.BadRequest, $"You can not delete a built-in feed.");
            }

            // log
            _logger.LogDebug("Deleting Feed with id: {Id}.", id);

            // delete the feed
            _dbcontext.Remove(feed);
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Feed: ({Name}) was Deleted.", feed.Name);
            _logger.LogDebug("Exiting DeleteFeedAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in DeleteFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting feed with id: {id}.");
        }
    }

    /// <summary>
    /// Get API key by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ApiKeyOutputDto?>> GetApiKeyAsync(long id)
    {
        // A read-only lookup with AsNoTracking. A missing id is reported as NotFound, not as a
        // backend failure.
        try
        {
            // log
            _logger.LogDebug("Running GetApiKeyAsync with id: {Id}", id);

            // get the key
            var key = await _dbcontext.ApiKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id);
            if (key is null)
            {
                _logger.LogWarning("Could not find API Key with id: {Id}", id);

                return new ServiceResponse<ApiKeyOutputDto?>(false, ResponseStatus.NotFound, $"Could not find API Key with id: {id}");
            }
            
            // log
            _logger.LogDebug("Exiting GetApiKeyAsync successfully");

            // return
            return new ServiceResponse<ApiKeyOutputDto?>(true, ResponseStatus.Ok, key.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ApiKeyOutputDto?>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving API Key with id: {id} ");
        }

    }

    /// <summary>
    /// Get a list of all API keys.
    /// </summary>
    /// <returns></returns>
    public async Task<ServiceResponse<ICollection<ApiKeyOutputDto>?>> GetApiKeysAsync()
    {
        // Returns every stored key in one query. An empty table still gives an Ok response.
        try
        {
            // log
            _logger.LogDebug("Running GetApiKeysAsync");

            // get api keys list
            var dbData = await _dbcontext.ApiKeys.AsNoTracking().ToListAsync();
            if (dbData is null)
            {
                _logger.LogWarning("Could not get API Keys.");

                return new ServiceResponse<ICollection<ApiKeyOutputDto>?>(false, ResponseStatus.BackendError, "Could not get API Keys.");
            }

            // log
            _logger.LogDebug("{Count} API Keys found.", dbData.Count);
            _logger.LogDebug("Exiting GetExportsAsync successfully");

            // return 
            return new ServiceResponse<ICollection<ApiKeyOutputDto>?>(true, ResponseStatus.Ok, dbData.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetApiKeysAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ICollection<ApiKeyOutputDto>?>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving API Keys list.");
        }
    }

    /// <summary>
    /// Get the application settings from the database.
    /// </summary>
    /// <param name="settingsGroupsNames">Optional filter for specific settings groups.</param>
    /// <returns>Application settings.</returns>
    public async Task<ServiceResponse<AppSettings?>> GetAppSettingsAsync(ICollection<string>? settingsGroupsNames = null)
    {
        // Builds a typed AppSettings from rows stored as name/value text by matching each row's
        // Name against the AppSettings property names. Any property with no matching row keeps the
        // value a new AppSettings gives it.
        try
        {
            // log
            _logger.LogDebug("Running GetAppSettings");

            // get the installation settings from DB
            IQueryable<Setting> query = _dbcontext.Settings.AsNoTracking();

            // apply filter if settingsGroupsNames is provided and not empty
            if (settingsGroupsNames != null && settingsGroupsNames.Count > 0)
            {
                // Contains on the captured collection becomes an IN filter on Group, so groups
                // {"A", "B"} return only rows of those two groups. A null or empty collection
                // skips the filter and every row is read.
                query = query.Where(s => settingsGroupsNames.Contains(s.Group));
            }

            List<Setting>? dbResults = await query.ToListAsync();

            if (dbResults is null)
            {
                // log
                _logger.LogWarning("Could not get application settings from database.");

                // return
                return new ServiceResponse<AppSettings?>(false, ResponseStatus.BackendError, "Could not get application settings from database.");
            }
            // Zero rows counts as a backend failure whether the table is empty or the group filter
            // matched nothing, so callers never receive an AppSettings built from no rows.
            if (dbResults.Count == 0)
            {
                // log
                _logger.LogWarning("no application settings found in database, make sure BrameRix was installed properly and settings table in your BrameRix database is not empty.");

                // return
                return new ServiceResponse<AppSettings?>(false, ResponseStatus.BackendError, "no application settings found in database, make sure BrameRix was installed properly and settings table in your BrameRix database is not empty.");
            }

            // log 
            _logger.LogDebug("found {Count} settings entries in database.", dbResults.Count);

            // transform Settings to AppSettings
            AppSettings appSettings = new();
            // Rows are applied in the order the query returns them. If two rows share a Name, the
            // later one wins, because each case simply assigns over the earlier value.
            foreach (Setting item in dbResults)
            {
                // The case labels are nameof the AppSettings properties. Renaming a property
                // therefore changes the name this switch expects in the database, and rows still
                // stored under the old name then fall to the default branch.
                switch (item.Name)
                {
                    // IndicatorsAlertingIsEnabled
                    case nameof(AppSettings.IndicatorsAlertingIsEnabled):
                        // Boolean settings lower the stored text and compare it with "true", so
                        // "True" and "TRUE" give true. Any other text, such as "1" or "yes", gives
                        // false rather than an error.
                        appSettings.IndicatorsAlertingIsEnabled = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.IndicatorsAlertingIsEnabled) + " Option is set to: {Value}", appSettings.IndicatorsAlertingIsEnabled);
                        break;
                    // AlertOnOutboundConnectionsToMaliciousIPs 
                    case nameof(AppSettings.AlertOnOutboundConnectionsToMaliciousIPs):
                        appSettings.AlertOnOutboundConnectionsToMaliciousIPs = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnOutboundConnectionsToMaliciousIPs) + " Option is set to: {Value}", appSettings.AlertOnOutboundConnectionsToMaliciousIPs);
                        break;
                    // AlertOnInboundConnectionsFromMaliciousIPs
                    case nameof(AppSettings.AlertOnInboundConnectionsFromMaliciousIPs):
                        appSettings.AlertOnInboundConnectionsFromMaliciousIPs = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnInboundConnectionsFromMaliciousIPs) + " Option is set to: {Value}", appSettings.AlertOnInboundConnectionsFromMaliciousIPs);
                        break;
                    // AlertOnDNSQueriesToMaliciousFQDNs
                    case nameof(AppSettings.AlertOnDNSQueriesToMaliciousFQDNs):
                        appSettings.AlertOnDNSQueriesToMaliciousFQDNs = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnDNSQueriesToMaliciousFQDNs) + " Option is set to: {Value}", appSettings.AlertOnDNSQueriesToMaliciousFQDNs);
                        break;
                    // AlertOnHttpRequestsToMaliciousFQDNs
                    case nameof(AppSettings.AlertOnHttpRequestsToMaliciousFQDNs):
                        appSettings.AlertOnHttpRequestsToMaliciousFQDNs = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnHttpRequestsToMaliciousFQDNs) + " Option is set to: {Value}", appSettings.AlertOnHttpRequestsToMaliciousFQDNs);
                        break;
                    // AlertOnTlsConnectionsToMaliciousFQDNs
                    case nameof(AppSettings.AlertOnTlsConnectionsToMaliciousFQDNs):
                        appSettings.AlertOnTlsConnectionsToMaliciousFQDNs = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnTlsConnectionsToMaliciousFQDNs) + " Option is set to: {Value}", appSettings.AlertOnTlsConnectionsToMaliciousFQDNs);
                        break;
                    // AlertOnMaliciousFilesDownloads
                    case nameof(AppSettings.AlertOnMaliciousFilesDownloads):
                        appSettings.AlertOnMaliciousFilesDownloads = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnMaliciousFilesDownloads) + " Option is set to: {Value}", appSettings.AlertOnMaliciousFilesDownloads);
                        break;
                    // AlertOnMaliciousFilesUploads
                    case nameof(AppSettings.AlertOnMaliciousFilesUploads):
                        appSettings.AlertOnMaliciousFilesUploads = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AlertOnMaliciousFilesUploads) + " Option is set to: {Value}", appSettings.AlertOnMaliciousFilesUploads);
                        break;
                    // DeleteExpiredIndicators
                    case nameof(AppSettings.DeleteExpiredIndicators):
                        appSettings.DeleteExpiredIndicators = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.DeleteExpiredIndicators) + " Option is set to: {Value}", appSettings.DeleteExpiredIndicators);
                        break;
                    // DeleteExpiredIndicatorsAfter
                    case nameof(AppSettings.DeleteExpiredIndicatorsAfter):
                        // Integer settings use int.Parse, so "30" gives 30 but "30 days" throws
                        // FormatException. The outer catch then returns BackendError for the whole
                        // call, with no partially filled AppSettings.
                        appSettings.DeleteExpiredIndicatorsAfter = int.Parse(item.Value);
                        // log 
                        _logger.LogDebug(nameof(AppSettings.DeleteExpiredIndicatorsAfter) + " Option is set to: {Value}", appSettings.DeleteExpiredIndicatorsAfter);
                        break;
                    // TransformRuleAction
                    case nameof(AppSettings.TransformRuleAction):
                        appSettings.TransformRuleAction = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TransformRuleAction) + " Option is set to: {Value}", appSettings.TransformRuleAction);
                        break;
                    // TransformPriorityKeyword
                    case nameof(AppSettings.TransformPriorityKeyword):
                        appSettings.TransformPriorityKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TransformPriorityKeyword) + " Option is set to: {Value}", appSettings.TransformPriorityKeyword);
                        break;
                    // TransformThresholdKeyword
                    case nameof(AppSettings.TransformThresholdKeyword):
                        appSettings.TransformThresholdKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TransformThresholdKeyword) + " Option is set to: {Value}", appSettings.TransformThresholdKeyword);
                        break;
                    // TransformTargetKeyword
                    case nameof(AppSettings.TransformTargetKeyword):
                        appSettings.TransformTargetKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TransformTargetKeyword) + " Option is set to: {Value}", appSettings.TransformTargetKeyword);
                        break;
                    // UseHeuristicsToSetTargetKeyword
                    case nameof(AppSettings.UseHeuristicsToSetTargetKeyword):
                        appSettings.UseHeuristicsToSetTargetKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.UseHeuristicsToSetTargetKeyword) + " Option is set to: {Value}", appSettings.UseHeuristicsToSetTargetKeyword);
                        break;
                    // InjectUserAddedAttributesToRulesMetadataKeyword
                    case nameof(AppSettings.InjectUserAddedAttributesToRulesMetadataKeyword):
                        appSettings.InjectUserAddedAttributesToRulesMetadataKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InjectUserAddedAttributesToRulesMetadataKeyword) + " Option is set to: {Value}", appSettings.InjectUserAddedAttributesToRulesMetadataKeyword);
                        break;
                    // InjectRuleIdToRulesMetadataKeyword
                    case nameof(AppSettings.InjectRuleIdToRulesMetadataKeyword):
                        appSettings.InjectRuleIdToRulesMetadataKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InjectRuleIdToRulesMetadataKeyword) + " Option is set to: {Value}", appSettings.InjectRuleIdToRulesMetadataKeyword);
                        break;
                    // InjectRuleUrlToRulesMetadataKeyword
                    case nameof(AppSettings.InjectRuleUrlToRulesMetadataKeyword):
                        appSettings.InjectRuleUrlToRulesMetadataKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InjectRuleUrlToRulesMetadataKeyword) + " Option is set to: {Value}", appSettings.InjectRuleUrlToRulesMetadataKeyword);
                        break;
                    // InjectCategoryToRulesMetadataKeyword
                    case nameof(AppSettings.InjectCategoryToRulesMetadataKeyword):
                        appSettings.InjectCategoryToRulesMetadataKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InjectCategoryToRulesMetadataKeyword) + " Option is set to: {Value}", appSettings.InjectCategoryToRulesMetadataKeyword);
                        break;
                    // InjectExtractedReferencesToRulesMetadataKeyword
                    case nameof(AppSettings.InjectExtractedReferencesToRulesMetadataKeyword):
                        appSettings.InjectExtractedReferencesToRulesMetadataKeyword = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InjectExtractedReferencesToRulesMetadataKeyword) + " Option is set to: {Value}", appSettings.InjectExtractedReferencesToRulesMetadataKeyword);
                        break;
                    // TransformExternalNetToAny
                    case nameof(AppSettings.TransformExternalNetToAny):
                        appSettings.TransformExternalNetToAny = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TransformExternalNetToAny) + " Option is set to: {Value}", appSettings.TransformExternalNetToAny);
                        break;
                    // DeleteExpiredRules
                    case nameof(AppSettings.DeleteExpiredRules):
                        appSettings.DeleteExpiredRules = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.DeleteExpiredRules) + " Option is set to: {Value}", appSettings.DeleteExpiredRules);
                        break;
                    // DeleteExpiredRulesAfter
                    case nameof(AppSettings.DeleteExpiredRulesAfter):
                        appSettings.DeleteExpiredRulesAfter = int.Parse(item.Value);
                        // log 
                        _logger.LogDebug(nameof(AppSettings.DeleteExpiredRulesAfter) + " Option is set to: {Value}", appSettings.DeleteExpiredRulesAfter);
                        break;
                    // CheckForUpdatesEnabled
                    case nameof(AppSettings.CheckForUpdatesEnabled):
                        appSettings.CheckForUpdatesEnabled = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.CheckForUpdatesEnabled) + " Option is set to: {Value}", appSettings.CheckForUpdatesEnabled);
                        break;
                    // TelemetryEnabled
                    case nameof(AppSettings.TelemetryEnabled):
                        appSettings.TelemetryEnabled = item.Value.ToLower() == "true" ? true : false;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.TelemetryEnabled) + " Option is set to: {Value}", appSettings.TelemetryEnabled);
                        break;
                    // InstanceId
                    case nameof(AppSettings.InstanceId):
                        // String settings are copied exactly as stored, without trimming or
                        // validation.
                        appSettings.InstanceId = item.Value;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.InstanceId) + " Option is set to: {Value}", appSettings.InstanceId);
                        break;
                    // PackageManagerTaskTimeoutSeconds
                    case nameof(AppSettings.PackageManagerTaskTimeoutSeconds):
                        // Timeouts are parsed the same way. There is no range check here, so 0 or
                        // a negative number is passed through unchanged.
                        appSettings.PackageManagerTaskTimeoutSeconds = int.Parse(item.Value);
                        // log 
                        _logger.LogDebug(nameof(AppSettings.PackageManagerTaskTimeoutSeconds) + " Option is set to: {Value}", appSettings.PackageManagerTaskTimeoutSeconds);
                        break;
                    // QuickOperationTimeoutSeconds
                    case nameof(AppSettings.QuickOperationTimeoutSeconds):
                        appSettings.QuickOperationTimeoutSeconds = int.Parse(item.Value);
                        // log 
                        _logger.LogDebug(nameof(AppSettings.QuickOperationTimeoutSeconds) + " Option is set to: {Value}", appSettings.QuickOperationTimeoutSeconds);
                        break;
                    // LongOperationTimeoutSeconds
                    case nameof(AppSettings.LongOperationTimeoutSeconds):
                        appSettings.LongOperationTimeoutSeconds = int.Parse(item.Value);
                        // log 
                        _logger.LogDebug(nameof(AppSettings.LongOperationTimeoutSeconds) + " Option is set to: {Value}", appSettings.LongOperationTimeoutSeconds);
                        break;
                    // AppUpdatesCheckResults
                    case nameof(AppSettings.AppUpdatesCheckResults):
                        // This is the raw text that GetLicenseDetailsAsync deserializes as
                        // CheckForAppUpdatesDto. Here it is passed on as a string and not parsed.
                        appSettings.AppUpdatesCheckResults = item.Value;
                        // log 
                        _logger.LogDebug(nameof(AppSettings.AppUpdatesCheckResults) + " Option is set to: {Value}", appSettings.AppUpdatesCheckResults);
                        break;
                    default:
                        // Unknown names are only logged. They neither fail the call nor appear in
                        // the result, so leftover or misspelled rows are tolerated.
                        _logger.LogWarning("Unknown setting: {Name} found in database with value: {Value}", item.Name, item.Value);
                        break;
                }
            }

            // log
            _logger.LogDebug("exiting GetAppSettings");

            // return
            return new ServiceResponse<AppSettings?>(true, ResponseStatus.Ok, appSettings);


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetAppSettings: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<AppSettings?>(false, ResponseStatus.BackendError, "Unexpected error encountered while running GetAppSettings.");
        }

    }

    /// <summary>
    /// Gets export by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ExportOutputDto?>> GetExportAsync(long id)
    {
        try
        {
            // log
            _logger.LogDebug("Running GetExportAsync with id: {Id}", id);

            // get the export
            Export? export = await _dbcontext.Exports.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
            // A missing export is NotFound. The returned DTO comes from a no-tracking read, so
            // changes made to it are not saved.
            if (export is null)
            {
                // log
                _logger.LogWarning("Could not find export with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
            }

            // log
            _logger.LogDebug("Exiting GetExportAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, export.ToDto());

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetExportAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving export with id: {id}.");
        }
    }

    /// <summary>
    /// Gets a list of exports.
    /// </summary>
    /// <returns></returns>
    public async Task<ServiceResponse<ICollection<ExportOutputDto>?>> GetExportsAsync()
    {
        // Returns all exports in one no-tracking query. An empty table gives Ok with no items.
        try
        {
            // log
            _logger.LogDebug("Running GetExportsAsync");

            // get exports list
            var dbData = await _dbcontext.Exports.AsNoTracking().ToListAsync();
            if (dbData is null)
            {
                _logger.LogWarning("Could not get exports.");

                return new ServiceResponse<ICollection<ExportOutputDto>?>(false, ResponseStatus.BackendError, "Could not get exports.");
            }

            // log
            _logger.LogDebug("{Count} exports found.", dbData.Count);
            _logger.LogDebug("Exiting GetExportsAsync successfully");

            // return 
            return new ServiceResponse<ICollection<ExportOutputDto>?>(true, ResponseStatus.Ok, dbData.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetExportsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ICollection<ExportOutputDto>?>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving exports list.");
        }
    }

    /// <summary>
    /// Gets feed by id.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<FeedOutputDto?>> GetFeedAsync(long id)
    {
        // Include loads the related deployment template in the same query, so the mapped DTO can
        // carry the feed's template along with the feed.
        try
        {
            // log
            _logger.LogDebug("Running GetFeedAsync with id: {Id}", id);

            // get the feed
            Feed? feed = await _dbcontext.Feeds.AsNoTracking().Include(f => f.DeploymentTemplate).FirstOrDefaultAsync(f => f.Id == id);
            if (feed is null)
            {
                // log
                _logger.LogWarning("Could not find feed with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find feed with id: {id}");
            }

            // log
            _logger.LogDebug("Exiting GetFeedAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, feed.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving feed with id: {id}.");
        }
    }

    /// <summary>
    /// Gets a list of feeds.
    /// </summary>
    /// <returns></returns>
    public async Task<ServiceResponse<ICollection<FeedOutputDto>?>> GetFeedsAsync()
    {
        // Loads every feed with its deployment template in one query. An empty table gives Ok with
        // no feeds.
        try
        {
            // log
            _logger.LogDebug("Running GetFeedsAsync");

            // get feeds 
            List<Feed> dbData = await _dbcontext.Feeds.AsNoTracking().Include(f => f.DeploymentTemplate).ToListAsync();

            // log
            _logger.LogDebug("{Count} feeds found.", dbData.Count);
            _logger.LogDebug("Exiting GetFeedsAsync successfully");

            // return 
            return new ServiceResponse<ICollection<FeedOutputDto>?>(true, ResponseStatus.Ok, dbData.ToDto());


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetFeedsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ICollection<FeedOutputDto>?>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving feeds list.");
        }
    }

    /// <summary>
    /// Retrieves the license details for the BrameRix application.
    /// This method fetches and constructs the license details along with update check results from the database.
    /// </summary>
    /// <returns>
    /// A <see cref="Task"/> representing the asynchronous operation, containing a <see cref="ServiceResponse{T}"/>
    /// with the license details including license ID, client name, start date, expiry date, and update check results.
    /// </returns>
    public async Task<ServiceResponse<LicenseOutputDto?>> GetLicenseDetailsAsync()
    {
        // The license fields come from the in-memory license state, and only the update-check
        // result is read from the database. Any problem with that second part is logged without
        // failing the call, so the response is Ok as long as the license mapping and the query
        // succeed.
        try
        {
            // log
            _logger.LogDebug("Running GetLicenseDetailsAsync");

            // get the license details from the license state
            LicenseOutputDto output = _licenseState.ToDto();
            // The running version is read again further down for the comparison, so both places
            // use the string that Utils.GetAppVersion returns.
            output.AppVersion = BrameRix.Helpers.Utils.GetAppVersion();

            // get the check result from database
            Setting? dbResult = await _dbcontext.Settings.AsNoTracking().Where(s => s.Name == nameof(AppSettings.AppUpdatesCheckResults)).FirstOrDefaultAsync();
            // A missing row only logs a warning. dbResult stays null, and the null-conditional in
            // the next check sends control to the else branch.
            if (dbResult is null)
            {
                // log
                _logger.LogWarning("Could not find AppUpdatesCheckResults Database setting.");
            }

            if (!string.IsNullOrWhiteSpace(dbResult?.Value))
            {
                // deserialize the AppUpdatesCheckResults from json string in database and add them to the output
                try
                {
                    _logger.LogDebug("Deserializing app update check results");
                    // Deserialize throws JsonException on malformed text, which the inner catch
                    // handles. Stored JSON "null" returns null, and the check below then skips the
                    // whole block.
                    var appResults = JsonSerializer.Deserialize<CheckForAppUpdatesDto>(dbResult.Value);
                    if (appResults is not null && appResults.LatestAppVersion is not null)
                    {
                        // add the latest app version and release date to the output
                        output.LatestAppVersion = appResults.LatestAppVersion;
                        output.LatestAppVersionReleaseDate = appResults.ReleaseDate;

                        // check if the app version is up to date, by comparing current app version with the latest one
                        System.Version cur = new System.Version(BrameRix.Helpers.Utils.GetAppVersion());
                        // System.Version accepts two to four dot-separated integers. With current
                        // "1.4.0" and latest "1.5.0", CompareTo is below zero, so
                        // AppVersionIsUpToDate is false. An equal or newer current version gives
                        // true. A latest value such as "v1.5" throws here, after LatestAppVersion
                        // and the release date are already on the output. In that case those two
                        // fields are returned while AppVersionIsUpToDate keeps whatever value
                        // ToDto gave it.
                        System.Version latest = new System.Version(appResults.LatestAppVersion);
                        output.AppVersionIsUpToDate = (appResults?.LatestAppVersion is null) || (cur.CompareTo(latest) >= 0);
                    }                    
                }
                catch (Exception ex)
                {
                    // Parsing errors stop here, so a bad stored value cannot turn the license
                    // response into a failure.
                    _logger.LogError("Error in while creating app update check results: {Msg}, inner exception: {InnerException}, error: {E}", ex.Message, ex.InnerException?.Message, ex);
                }
            }
            else // dbResult or its value is empty
            {
                _logger.LogDebug("AppUpdatesCheckResults value is null.");
            }

            // log
            _logger.LogDebug("Exiting GetLicenseDetailsAsync successfully");

            // return
            return new ServiceResponse<LicenseOutputDto?>(true, ResponseStatus.Ok, output);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetLicenseDetailsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<LicenseOutputDto?>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving license details.");
        }
    }
    
    /// <summary>
    /// Gets a list of outdated feeds.
    /// </summary>
    /// <returns></returns>
    public async Task<ServiceResponse<ICollection<Feed>?>> GetOutdatedFeedsAsync()
    {
        // Selects enabled feeds that are due for download. A feed is due once its
        // LastSuccessfulUpdate plus 24 hours (EveryDay) or plus 1 hour (any other UpdateFrequency)
        // is earlier than the provider's UtcNow. An hourly feed last updated at 10:30 is not due
        // at 11:15, since 11:30 is later, but is due at 11:31. A daily feed updated yesterday at
        // 10:00 is due after 10:00 today.
        try
        {
            // log
            _logger.LogDebug("Running GetOutdatedFeedsAsync");

            // get enabled feeds whose last update is older than 1 hour for hourly update frequency or 1 day for daily update frequency
            List<Feed> dbData = await _dbcontext.Feeds.Include(f => f.DeploymentTemplate).Where(f => f.Status == FeedStatus.Enabled && f.LastSuccessfulUpdate.AddHours(f.UpdateFrequency == UpdateFrequency.EveryDay ? 24 : 1).CompareTo(_dateTimeProvider.UtcNow) < 0).ToListAsync();
            if (dbData is null)
            {
                _logger.LogWarning("Could not get feeds.");

                return new ServiceResponse<ICollection<Feed>?>(false, ResponseStatus.BackendError, "Could not get feeds.");
            }

            // log
            _logger.LogDebug("{Count} feeds found.", dbData.Count);
            // The result holds tracked Feed entities with DeploymentTemplate loaded, not DTOs, so
            // the caller works with the rows themselves.
            _logger.LogDebug("Exiting GetOutdatedFeedsAsync successfully");

            // return 
            return new ServiceResponse<ICollection<Feed>?>(true, ResponseStatus.Ok, dbData);


        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in GetOutdatedFeedsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ICollection<Feed>?>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving outdated feeds list.");
        }
    }

    /// <summary>
    /// Sets a feed as updated.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <param name="lastDownloadedFeedContentHash">The hash of the last downloaded feed content.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> SetFeedAsUpdatedAsync(long id, string lastDownloadedFeedContentHash)
    {
        // Marks a completed download. Moving LastSuccessfulUpdate to now keeps the feed out of
        // GetOutdatedFeedsAsync results for the next 1 or 24 hours. The content hash passed in is
        // stored alongside it.
        try
        {
            this._logger.LogDebug("Running SetFeedAsUpdatedAsync");

            var feed = await _dbcontext.Feeds.FindAsync(id);
            if (feed == null)
            {
                this._logger.LogWarning($"Could not find feed with id: {id}.");
                return new ServiceResponse<bool>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    $"Could not find feed with id: {id}.");
            }
            // FindAsync already returned a tracked entity. The IsModified flags below make sure
            // these three columns are part of the UPDATE.
            _dbcontext.Attach(feed);
            feed.LastSuccessfulUpdate = _dateTimeProvider.UtcNow;
            feed.LastSuccessfulCheck = _dateTimeProvider.UtcNow;
            // The hash is stored exactly as given. This method does not check or compute it.
            feed.LastDownloadedVersionHash = lastDownloadedFeedContentHash;
            _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
            await this._dbcontext.SaveChangesAsync();

            this._logger.LogDebug("Exiting SetFeedAsUpdatedAsync successfully");
            return new ServiceResponse<bool>(
                success: true,
                statusCode: ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in SetFeedAsUpdatedAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                "Unexpected error encountered while running SetFeedAsUpdatedAsync.");
        }
    }

    /// <summary>
    /// Sets feed status (Enabled / Disabled) by providing feed id.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="newStatus"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> SetFeedStatusAsync(long id, FeedStatus newStatus)
    {
        // Enabling writes only Status and UpdatedAt. Disabling also clears the feed's download
        // bookkeeping, so a later re-enable starts it as a fresh feed.
        try
        {
            // log
            _logger.LogDebug("Running SetFeedStatusAsync with id: {Id}, newStatus: {NewStatus}", id, newStatus);

            // get the feed
            Feed? feed = await _dbcontext.Feeds.FirstOrDefaultAsync(f => f.Id == id);
            if (feed is null)
            {
                // log
                _logger.LogWarning("Could not find feed with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find feed with id: {id}");
            }

            // log
            _logger.LogDebug("Updating Feed: ({Name}) Status to {Status}.", feed.Name, newStatus == FeedStatus.Enabled ? "Enabled" : "Disabled"); 
            
            // update the feed with the new values
            _dbcontext.Attach(feed);
            feed.Status = newStatus;
            // Each assignment is paired with an IsModified flag, which forces the column into the
            // UPDATE even when the new value equals the stored one.
            _dbcontext.Entry(feed).Property(f => f.Status).IsModified = true;

            // if new status is set to Disabled, then delete the contents of the following fields in db:
            // - LastSuccessfulCheck
            // - LastSuccessfulUpdate
            // - LastDownloadedVersionHash
            // Normally when a feed is disabled we stop checking it for updates, this means that those 
            // fields in DB are outdated and need to be reset.
            // After Enabling the feed again, it will download the whole feed again.
            if (newStatus == FeedStatus.Disabled)
            {
                // Besides the three fields named above, the reset also covers paging and error
                // state. InitialDownloadStatus goes back to NotStarted, and CurrentPage,
                // CurrentCollectionPath and LastDownloadedItemTimestamp are cleared, along with
                // ConsecutiveFailureCount, DownloadErrorMessages and PausedAt. After re-enabling,
                // GetOutdatedFeedsAsync reports the feed again as soon as MinValue plus the 1 or
                // 24 hour offset is earlier than now.
                feed.LastSuccessfulCheck = _dateTimeProvider.MinValue;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
                feed.LastSuccessfulUpdate = _dateTimeProvider.MinValue;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
                feed.LastDownloadedVersionHash = null;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
                feed.InitialDownloadStatus = InitialDownloadStatus.NotStarted;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
                feed.CurrentPage = null;
                _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                feed.CurrentCollectionPath = null;
                _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                feed.LastDownloadedItemTimestamp = null;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
                feed.ConsecutiveFailureCount = 0;
                _dbcontext.Entry(feed).Property(f => f.ConsecutiveFailureCount).IsModified = true;
                feed.DownloadErrorMessages = null;
                _dbcontext.Entry(feed).Property(f => f.DownloadErrorMessages).IsModified = true;
                feed.PausedAt = null;
                _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
            }
            // UpdatedAt is stamped for both directions, after the optional reset, in the same
            // save.
            feed.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Feed: ({Name}) Status updated to: {NewStatus}.", feed.Name, newStatus == FeedStatus.Enabled ? "Enabled" : "Disabled"); 
            _logger.LogDebug("Exiting SetFeedStatusAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in SetFeedStatusAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while setting feed status to {newStatus} for feed with id: {id}.");
        }
    }

    /// <summary>
    /// Update an API key.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ApiKeyOutputDto?>> UpdateApiKeyAsync(long id, UpdateApiKeyInputDto input)
    {
        // This is a partial update. A blank Name or Value, or a null IsEnabled, leaves that field
        // as stored. UpdatedAt is stamped only when at least one field changes. With nothing to
        // change, the save writes nothing and the current key is returned.
        try
        {
            // log
            _logger.LogDebug("Running UpdateApiKeyAsync with id: {Id}", id);

            // get the api key
            var dbApiKey = await _dbcontext.ApiKeys.FindAsync(id);
            if (dbApiKey is null)
            {
                // log
                _logger.LogWarning("Could not find API Key with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find API Key with id: {id}");
            }

            // log
            _logger.LogDebug("Updating API Key with id: {Id}.", id);

            // check the key name
            if (!string.IsNullOrWhiteSpace(input.Name) && input.Name.ToLower() != dbApiKey.Name.ToLower())
            {
                // check if another api key with the same name exist
                _logger.LogDebug("Checking if API Key with the new name \"{Name}\" already exists.", input.Name);

                // The rename is skipped entirely when the new name equals the old one ignoring
                // case, so changing "Key" to "KEY" saves nothing. Otherwise, another key holding
                // the name in any letter case blocks it, and k.Id != id keeps the key from
                // matching itself.
                var tmp = await _dbcontext.ApiKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Id != id && k.Name.ToLower() == input.Name.ToLower());
                if (tmp is not null)
                {
                    // log
                    _logger.LogWarning("API Key with the same name ({Name}) already exists, please choose another name.", tmp.Name);

                    // return
                    return new(false, ResponseStatus.BadRequest, "API Key with the same name (" + tmp.Name + ") already exists, please choose another name.");
                }

                // update the api key name
                _logger.LogDebug("Updating API Key name to: {Name}.", input.Name);
                dbApiKey.Name = input.Name;
                _dbcontext.Entry(dbApiKey).Property(k => k.Name).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }

            // check the key value
            if (!string.IsNullOrWhiteSpace(input.Value) && input.Value != dbApiKey.Value)
            {
                // check if another api key with the same value exist
                _logger.LogDebug("Checking if API Key with the new value already exists.");

                // If the rename above passed and this check fails, the new name exists only in
                // memory. Returning here skips SaveChangesAsync, so this call writes neither
                // change.
                var tmp = await _dbcontext.ApiKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Id != id && k.Value == input.Value);
                if (tmp is not null)
                {
                    // log
                    _logger.LogWarning("API Key with the same value already exists, please choose another value.");

                    // return
                    return new(false, ResponseStatus.BadRequest, "API Key with the same value already exists, please choose another value.");
                }

                // update the api key value
                _logger.LogDebug("Updating API Key value.");
                dbApiKey.Value = input.Value;
                _dbcontext.Entry(dbApiKey).Property(k => k.Value).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }

            // update the api key enabled status if provided
            if (input.IsEnabled != null && input.IsEnabled != dbApiKey.IsEnabled)
            {
                // log
                _logger.LogDebug("Updating API Key IsEnabled status to: {NewStatus}.", input.IsEnabled);

                // IsEnabled is a nullable bool compared with a bool. Null was already excluded, so
                // true against a stored false counts as a change, and true against true does not.
                dbApiKey.IsEnabled = input.IsEnabled.Value;
                _dbcontext.Entry(dbApiKey).Property(k => k.IsEnabled).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }

            // One save writes whatever was flagged above. UpdatedAt may have been set up to three
            // times, and the last assignment is the one written.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("API Key: ({Name}) was updated.", dbApiKey.Name);
            _logger.LogDebug("Exiting UpdateApiKeyAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, dbApiKey.ToDto());

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new ServiceResponse<ApiKeyOutputDto?>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating API Key with id: {id} ");
        }
    }

    /// <summary>
    /// Looks up one setting by Name alone, regardless of Group, and overwrites its Value as text
    /// with no type check. A value that GetAppSettingsAsync cannot parse later, such as "abc" for
    /// an integer setting, is stored as is, and that later read then returns BackendError.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateAppSettingAsync(string settingName, string settingValue)
    {
        try
        {
            // log
            _logger.LogDebug("Running UpdateAppSettingAsync with settingName: {Name}, settingValue: {Value}", settingName, settingValue);

            // get the setting
            Setting? setting = await _dbcontext.Settings.FirstOrDefaultAsync(s => s.Name == settingName);
            if(setting is null)
            {
                _logger.LogWarning("app setting with name: {Name} not found.", settingName);
                return new(false, ResponseStatus.NotFound, "app setting with name: " + settingName + " not found.");
            }

            // log
            _logger.LogDebug("Updating app setting with name: {Name}", settingName);

            // update the setting value
            _dbcontext.Attach(setting);
            // Value and UpdatedAt are the only columns flagged, so the row's Name and Group stay
            // as they were.
            setting.Value = settingValue;
            _dbcontext.Entry(setting).Property(s => s.Value).IsModified = true;
            setting.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(setting).Property(s => s.UpdatedAt).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("app setting: {Name} updated.", settingName);
            _logger.LogDebug("Exiting UpdateAppSettingAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateAppSettingAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while updating app setting with name: " + settingName + ".");
        }

    }

    /// <summary>
    /// Update several settings of one group in a single save. Nothing is saved when one of the
    /// names is not a setting of the group.
    /// </summary>
    /// <param name="group"></param>
    /// <param name="settings">setting name to new value</param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> UpdateAppSettingsAsync(string group, IReadOnlyDictionary<string, string> settings)
    {
        try
        {
            // log
            _logger.LogDebug("Running UpdateAppSettingsAsync with group: {Group}, settings: {Names}", group, string.Join(", ", settings.Keys));

            // get the settings of the group that are to be updated
            List<string> names = settings.Keys.ToList();
            // One query loads only the named settings that belong to this group. A name that
            // exists only in another group is not loaded here, so the loop below reports it as not
            // found.
            List<Setting> dbSettings = await _dbcontext.Settings.Where(s => s.Group == group && names.Contains(s.Name)).ToListAsync();

            foreach (var (settingName, settingValue) in settings)
            {
                // Matching happens in memory. With settings {"X": "1", "Y": "2"} where Y is not in
                // the group, X is changed on its tracked entity, then NotFound is returned before
                // SaveChangesAsync runs, so no row is written by this call.
                Setting? setting = dbSettings.FirstOrDefault(s => s.Name == settingName);
                if (setting is null)
                {
                    _logger.LogWarning("app setting with name: {Name} not found in group: {Group}.", settingName, group);
                    return new(false, ResponseStatus.NotFound, "app setting with name: " + settingName + " not found in group: " + group + ".");
                }

                // update the setting value
                setting.Value = settingValue;
                _dbcontext.Entry(setting).Property(s => s.Value).IsModified = true;
                setting.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(setting).Property(s => s.UpdatedAt).IsModified = true;
            }
            // One save writes every change together. With an empty dictionary, no rows are loaded,
            // the loop does nothing, the save writes nothing, and the call returns Ok.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("app settings of group: {Group} updated: {Names}.", group, string.Join(", ", settings.Keys));
            _logger.LogDebug("Exiting UpdateAppSettingsAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateAppSettingsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while updating app settings of group: " + group + ".");
        }
    }

    /// <summary>
    /// Update an export.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<ExportOutputDto?>> UpdateExportAsync(long id, ExportInputDto input)
    {
        // This is a full replacement. Every editable column, Settings and AuthKey included, is
        // overwritten with whatever the input holds, and a null in the input replaces the stored
        // value.
        try
        {
            // log
            _logger.LogDebug("Running UpdateExportAsync with id: {Id}", id);

            // get the  export
            Export? export = await _dbcontext.Exports.FindAsync(id);
            if (export is null)
            {
                // log
                _logger.LogWarning("Could not find export with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
            }

            // log
            _logger.LogDebug("Updating Export with id: {Id}.", id);

            // check the export name
            Export? tmp = await _dbcontext.Exports.AsNoTracking().FirstOrDefaultAsync(e => e.Id != id && e.Name.ToLower() == input.Name.ToLower());
            // Name uniqueness excludes this export's own id, so saving an export under its current
            // name, or with only its letter case changed, passes.
            if (tmp is not null)
            {
                // log
                _logger.LogWarning("Export with the same Name ({Name}) already exists, please choose another name.", tmp.Name);

                // return
                return new(false, ResponseStatus.BadRequest, "Error: Export with the same Name already exist (name: " + tmp.Name + " ).");
            }

            // check the export settings
            if (input.OutputFormat == ExportOutputFormat.IOCsAsSuricataRules)
            {
                // This is the same rule as in AddExportAsync. It is checked before any field is
                // assigned, so a rejected update leaves the tracked entity untouched.
                if (input.Settings is null
                    || input.Settings.SidRangeStart is null)
                {
                    // log
                    _logger.LogWarning("SidRangeStart is not set in export settings.");
                    // return
                    return new(false, ResponseStatus.BadRequest, "SidRangeStart is not set in export settings.");
                }
            }

            _dbcontext.Attach(export);

            // update the export with the new values
            export.Name = input.Name;
            _dbcontext.Entry(export).Property(e => e.Name).IsModified = true;
            export.Description = input.Description;
            _dbcontext.Entry(export).Property(e => e.Description).IsModified = true;
            // IsEnabled is read with .Value. A null IsEnabled throws here, partway through the
            // assignments, and the catch returns BackendError without saving.
            export.IsEnabled = input.IsEnabled.Value;
            _dbcontext.Entry(export).Property(e => e.IsEnabled).IsModified = true;
            export.AuthKey = input.AuthKey;
            _dbcontext.Entry(export).Property(e => e.AuthKey).IsModified = true;
            export.Type = input.Type;
            _dbcontext.Entry(export).Property(e => e.Type).IsModified = true;
            export.OutputFormat = input.OutputFormat;
            _dbcontext.Entry(export).Property(e => e.OutputFormat).IsModified = true;
            export.Settings = input.Settings;
            _dbcontext.Entry(export).Property(e => e.Settings).IsModified = true;
            export.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(export).Property(e => e.UpdatedAt).IsModified = true;

            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Export: ({Name}) was updated.", export.Name);
            _logger.LogDebug("Exiting UpdateExportAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, export.ToDto());

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateExportAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating export with id: {id}.");
        }
    }

    /// <summary>
    /// Update export (Enabled / Disabled) by providing export id.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="enabled"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> UpdateExportStatusAsync(long id, bool enabled)
    {
        // Writes only IsEnabled and UpdatedAt. The same call both enables and disables, depending
        // on the flag passed in.
        try
        {
            // log
            _logger.LogDebug("Running UpdateExportStatusAsync with id: {Id}", id);

            // get the export
            Export? export = await _dbcontext.Exports.FindAsync(id);
            if (export is null)
            {
                // log
                _logger.LogWarning("Could not find export with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
            }


            // log
            _logger.LogDebug("Enabling Export with id: {Id}.", id);

            // update the export with the new status
            _dbcontext.Attach(export);
            export.IsEnabled = enabled;
            _dbcontext.Entry(export).Property(f => f.IsEnabled).IsModified = true;
            export.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(export).Property(f => f.UpdatedAt).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Export: ({Name}) Enabled status was updated to: {Status}.", export.Name, enabled);
            _logger.LogDebug("Exiting UpdateExportStatusAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateExportStatusAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating export with id: {id}.");
        }

    }

    /// <summary>
    /// Update settings of a specific feed.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> UpdateFeedAsync(long id, UpdateFeedInputDto input)
    {
        // The feed type cannot be changed here. Every branch tests the stored feed.Type, and input
        // fields for a given type are applied only when the stored type uses them.
        try
        {
            // log
            _logger.LogDebug("Running UpdateFeedAsync with id: {Id}", id);

            // get the feed            
            Feed? feed = await _dbcontext.Feeds.FirstOrDefaultAsync(f => f.Id == id);
            if (feed is null)
            {
                // log
                _logger.LogWarning("Could not find feed with id: {Id}", id);

                // return
                return new(false, ResponseStatus.NotFound, $"Could not find feed with id: {id}");
            }

            // log
            _logger.LogDebug("Updating Feed with id: {Id}.", id);

            // in case of MISP Feed, add "/" at the end of the URL if its missing
            if (feed.Type == FeedType.MISP_Feed)
                input.Url = input.Url.TrimEnd('/') + "/";

            // check the Url, if changed make sure it does not already exist
            Feed? tmp = await _dbcontext.Feeds.FirstOrDefaultAsync(f => f.Id != id && f.Url == input.Url);
            // The lookup excludes the feed itself, so keeping the same URL passes. The name is not
            // checked because this method never changes it.
            if (tmp is not null)
            {
                // return
                return new(false, ResponseStatus.BadRequest, "Error: Feed with the same URL already exist (name: " + tmp.Name + " ).");
            }

            // check if feed type is MISP or TAXII
            if (feed.Type == FeedType.MISP_API || feed.Type == FeedType.TAXII)
            {
                if (input.ItemsPerPage == null)
                    return new(false, ResponseStatus.BadRequest, "Items Per Page is required for MISP API and TAXII feeds.");

                if (input.InitialDownloadRangeDays == null)
                    return new(false, ResponseStatus.BadRequest, "Initial Download Range Days is required for MISP API and TAXII feeds.");
            }

            // Validate DeploymentTemplate for IDS Rules
            IdsRuleDeploymentTemplate? template = null;
            // For a Rules feed in Custom mode, the template must exist before any field is
            // touched. After this block, template is non-null exactly in that case.
            if (feed.Type == FeedType.Rules && input.DeploymentMode == DeploymentMode.Custom)
            {
                if (input.DeploymentTemplate is null)
                    return new(false, ResponseStatus.BadRequest, "Deployment template is required when deployment mode is Custom.");

                template = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == input.DeploymentTemplate.Id);

                if (template is null)
                    return new(false, ResponseStatus.NotFound, $"Deployment template with ID {input.DeploymentTemplate.Id} was not found.");
            }

            _dbcontext.Attach(feed);

            // update Format if updated
            if (feed.Type == FeedType.IOC)
            {
                // Only IOC feeds take FormatSettings from input. Rules feeds are reset to Text
                // format as in AddNewFeedAsync, and the other types keep their stored
                // FormatSettings.
                feed.FormatSettings = input.FormatSettings;
                _dbcontext.Entry(feed).Property(f => f.FormatSettings).IsModified = true;
            }
            else if (feed.Type == FeedType.Rules)
            {
                feed.FormatSettings = new FeedFormatSettings()
                {
                    Format = FeedFormatSettings.FeedFormat.Text
                };
                _dbcontext.Entry(feed).Property(f => f.FormatSettings).IsModified = true;
            }

            // update Url if updated
            feed.Url = input.Url;
            // Url, IgnoreTlsErrors, UpdateFrequency and AuthData are written for every feed type,
            // even when unchanged, because each one is flagged.
            _dbcontext.Entry(feed).Property(f => f.Url).IsModified = true;

            // update IgnoreTlsErrors if updated
            feed.IgnoreTlsErrors = input.IgnoreTlsErrors.Value;
            // IgnoreTlsErrors is read with .Value, so a null here throws, the catch returns
            // BackendError, and nothing is saved.
            _dbcontext.Entry(feed).Property(f => f.IgnoreTlsErrors).IsModified = true;

            // update UpdateFrequency if updated
            feed.UpdateFrequency = input.UpdateFrequency;
            _dbcontext.Entry(feed).Property(f => f.UpdateFrequency).IsModified = true;

            // update AuthData if updated
            feed.AuthData = input.AuthData;
            _dbcontext.Entry(feed).Property(f => f.AuthData).IsModified = true;
                                                             
            // update StatusForNewRule if updated
            if (feed.Type == FeedType.Rules)
            {
                // The rule status fields and the deployment mode apply only to Rules feeds. For
                // the other types, the input values are ignored and the stored ones stay.
                feed.StatusForNewRule = input.StatusForNewRule;
                _dbcontext.Entry(feed).Property(f => f.StatusForNewRule).IsModified = true;
                feed.StatusForNewRuleRev = input.StatusForNewRuleRev;
                _dbcontext.Entry(feed).Property(f => f.StatusForNewRuleRev).IsModified = true;
                feed.StatusForCurrentRuleRev = input.StatusForCurrentRuleRev;
                _dbcontext.Entry(feed).Property(f => f.StatusForCurrentRuleRev).IsModified = true;
                feed.ImportOldRuleRev = input.ImportOldRuleRev;
                _dbcontext.Entry(feed).Property(f => f.ImportOldRuleRev).IsModified = true;
                feed.DeploymentMode = input.DeploymentMode;
                _dbcontext.Entry(feed).Property(f => f.DeploymentMode).IsModified = true;

                if (input.DeploymentMode == DeploymentMode.Custom)
                {
                    // Both the foreign key and the navigation are set and flagged, so the key
                    // column and the tracked relationship point at the same template, the one
                    // verified above.
                    feed.DeploymentTemplateId = template?.Id;
                    _dbcontext.Entry(feed).Property(f => f.DeploymentTemplateId).IsModified = true;
                    
                    feed.DeploymentTemplate = template;
                    _dbcontext.Entry(feed).Reference(f => f.DeploymentTemplate).IsModified = true;
                }
                else
                {
                    // Any mode other than Custom clears both the key and the navigation, so the
                    // feed no longer refers to a template.
                    feed.DeploymentTemplateId = null;
                    _dbcontext.Entry(feed).Property(f => f.DeploymentTemplateId).IsModified = true;
                    
                    feed.DeploymentTemplate = null;
                    _dbcontext.Entry(feed).Reference(f => f.DeploymentTemplate).IsModified = true;
                }
            }

            // update IndicatorsScore if updated
            if (feed.Type == FeedType.IOC || feed.Type == FeedType.TAXII)
            {
                // IndicatorsScore is written for IOC and TAXII feeds only. ExpireIndicatorsAfter
                // below also covers both MISP types.
                feed.IndicatorsScore = input.IndicatorsScore;
                _dbcontext.Entry(feed).Property(f => f.IndicatorsScore).IsModified = true;
            }

            // update ExpireIndicatorsAfter if updated
            if (feed.Type == FeedType.IOC 
                || feed.Type == FeedType.MISP_Feed
                || feed.Type == FeedType.MISP_API
                || feed.Type == FeedType.TAXII)
            {
                feed.ExpireIndicatorsAfter = input.ExpireIndicatorsAfter;
                _dbcontext.Entry(feed).Property(f => f.ExpireIndicatorsAfter).IsModified = true;
            }

            // update ItemsPerPage and InitialDownloadRangeDays if changed
            if (feed.Type == FeedType.MISP_API || feed.Type == FeedType.TAXII)
            {
                // Computed before the assignments below, so it compares the stored values with the
                // input. Stored 10000 items and 30 days against input 10000 and 60 gives updated =
                // true. The same two values give false, and the paging state is kept.
                bool updated = (!(feed.InitialDownloadRangeDays == input.InitialDownloadRangeDays && feed.ItemsPerPage == input.ItemsPerPage)) ? true : false;

                // The null fallbacks cannot take effect here, because both values were required
                // for these two feed types earlier in the method.
                feed.ItemsPerPage = input.ItemsPerPage is null ? 10000 : input.ItemsPerPage.Value;
                _dbcontext.Entry(feed).Property(f => f.ItemsPerPage).IsModified = true;
                feed.InitialDownloadRangeDays = input.InitialDownloadRangeDays is null ? 0 : input.InitialDownloadRangeDays.Value;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadRangeDays).IsModified = true;

                // reset pagination state when settings change
                if (updated)
                {
                    _logger.LogInformation("Feed: ({Name}) pagination settings changed, resetting pagination state.", feed.Name);
                    // Resetting InitialDownloadStatus and clearing CurrentPage,
                    // CurrentCollectionPath and LastDownloadedItemTimestamp drops the saved paging
                    // position, which was built with the old page size and range. The failure
                    // count and error messages are cleared too. Unlike SetFeedStatusAsync, this
                    // keeps LastSuccessfulUpdate, LastSuccessfulCheck and the stored hash.
                    feed.InitialDownloadStatus = InitialDownloadStatus.NotStarted;
                    _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
                    feed.CurrentPage = null;
                    _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                    feed.CurrentCollectionPath = null;
                    _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                    feed.LastDownloadedItemTimestamp = null;
                    _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
                    feed.ConsecutiveFailureCount = 0;
                    _dbcontext.Entry(feed).Property(f => f.ConsecutiveFailureCount).IsModified = true;
                    feed.DownloadErrorMessages = null;
                    _dbcontext.Entry(feed).Property(f => f.DownloadErrorMessages).IsModified = true;
                }
            }


            feed.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
            // One save writes every flagged column. If any check above returned early, nothing
            // from this call is written.
            await _dbcontext.SaveChangesAsync();

            // log
            _logger.LogInformation("Feed: ({Name}) settings updated.", feed.Name);
            _logger.LogDebug("Exiting UpdateFeedAsync successfully");

            // return
            return new(true, ResponseStatus.Ok, true);

        }
        catch (Exception ex)
        {
            // log
            _logger.LogError(ex, "Error in UpdateFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // return
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating feed with id: {id}.");
        }
    }
}
