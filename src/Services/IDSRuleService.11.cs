/*
 * Builds the text of an IDS rules file from the enabled rules in the database, keeping the
 * compiled result in an in-memory cache under a name built from the caller's suffix. Each call
 * first counts enabled rules and reads the newest rule and settings timestamps, then reuses the
 * cached entry only if it is newer than both and was built from the same number of rules;
 * otherwise the entry is removed. Before compiling, a lock entry is set in the same cache so that
 * concurrent calls for that suffix return at once instead of compiling the same rule set again.
 * The rules are loaded with their attributes, category and clusters, optionally narrowed to one
 * cluster, turned into lines by GetFinalRulesStringAsync, ordered, cached for 360 minutes, and the
 * lock is released; any exception releases the lock and returns a BackendError response.
 */
using CsvHelper;
using BrameRix.Services.Interfaces;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.DatatableBoundResponse;
using BrameRix.Models.DatatableModels;
using BrameRix.Models.Dto;
using BrameRix.Models.RequestModels.IDSRule;
using BrameRix.Models.ResponseModels.IDSRule;
using BrameRix.Services.Interfaces.Framework.Caching;
using BrameRix.Utilities;
using Microsoft.Extensions.Caching.Memory;

using static Microsoft.EntityFrameworkCore.DbLoggerCategory.Database;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{

    /// <summary>
    /// Returns the rules file text in Data. On success the status is IDSRulesCompilationWarnings
    /// when any warnings exist, otherwise Ok. In-progress, empty and error cases are reported
    /// through the status or a comment line in the text.
    /// </summary>
    public async Task<ServiceResponse<string>> GetEnabledAndTransformedIDSRulesAsync(AppSetting appSettings,
        string cacheEntryNameSuffix,
        Cluster? HostCluster,
        bool awsNetworkFirewallCompatible = false,
        ICollection<AwsRuleVariable>? definedAwsRuleVariables = null)
    {
        // Set only once this call has stored its own lock, so the catch block never removes a lock
        // that another call holds.
        string? heldLockName = null;
        try
        {
            _logger.LogDebug("Running GetEnabledAndTransformedIDSRulesAsync");
            // Every returned text starts with this header line, including the empty and
            // in-progress placeholders.
            var finalRulestr = $"#BrameRix Auto-generated IDS Rules File{Environment.NewLine}";

            var numEnabledRules = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.Status == SignatureStatus.Enabled).CountAsync();
            // With no enabled rules the method returns a header plus comment file without touching
            // the cache or the lock.
            if (numEnabledRules == 0)
            {
                var msg = $"{finalRulestr}#No Enabled Rules Found in BrameRix{Environment.NewLine}";
                _logger.LogDebug("Exiting GetEnabledAndTransformedIDSRulesAsync with empty response since there is no IDS rules to work with.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: msg);
            }

            // Takes the newest UpdatedAt over all rules, disabled ones included, so disabling a
            // rule also makes older cache entries stale.
            var lastUpdatedIDSRule = await _dbcontext
                .IDSRules
                .AsNoTracking()
                .OrderByDescending(r => r.UpdatedAt)
                .FirstOrDefaultAsync();

            if (lastUpdatedIDSRule == null)
            {
                _logger.LogDebug("could not get the last updated rule, look like system has no rules added yet.");
                var msg = $"{finalRulestr}#No Enabled Rules Found in BrameRix{Environment.NewLine}";
                _logger.LogDebug("Exiting GetEnabledAndTransformedIDSRulesAsync with empty response since there is no IDS rules to work with.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: msg);
            }
            _logger.LogDebug("last updated rule was at {UpdatedAt} with Id: {Id} ,SID: {Sid} ,Msg: {Msg}",
                lastUpdatedIDSRule.UpdatedAt,
                lastUpdatedIDSRule.Id,
                lastUpdatedIDSRule.SignatureId,
                lastUpdatedIDSRule.SignatureMessage);

            // Latest settings row. If no settings row exists, settling is null and the comparison
            // further down is false, so a cached entry is never served.
            var settling = await _dbcontext.Settings.AsNoTracking()
                .OrderByDescending(s => s.UpdatedAt).FirstOrDefaultAsync();


            // For example, suffix "abc" gives the cache key "cachedRules_abc" and the lock key
            // "cachedRules_abc.locked".
            var cacheEntryName = $"cachedRules_{cacheEntryNameSuffix}";
            _logger.LogDebug("cache entry name is: {Name}", cacheEntryName);
            if (_cache.TryGetValue(cacheEntryName, out CachedRulesEntryDto? existingEntry))
            {
                _logger.LogDebug("found cached entry, if it meets the conditions, then we return it.");
                // The lifted comparison is false when existingEntry is null, so a null entry falls
                // to the else branch and is removed.
                if (existingEntry?.CreatedAt > lastUpdatedIDSRule.UpdatedAt)
                {
                    _logger.LogDebug("cached entry have been created after last rule were updated, cache entry created at {CreatedAt} and last rule was updated at {UpdatedAt}", existingEntry.CreatedAt, lastUpdatedIDSRule.UpdatedAt);
                    // The timestamp test alone does not show a rule that stopped existing, because
                    // that leaves no newer UpdatedAt; a change in the enabled count does. For
                    // example, with 120 rules cached and one rule deleted, 119 ≠ 120, so the entry
                    // is rebuilt.
                    if (existingEntry.NumEnabledRules == numEnabledRules)
                    {
                        _logger.LogDebug("number of enabled rules ({Count}) in database is equal to number of rules in the list ({NumEnabledRules}) used to generate the cached rules string.", numEnabledRules, existingEntry.NumEnabledRules);
                        if (awsNetworkFirewallCompatible)
                        {
                            _logger.LogDebug("when exporting to AWS Network Firewall, the actual number of exported rules can be less than ({Count}) because we skip AWS-Incompatible Rules.", numEnabledRules);
                        }

                        // Example: entry created 10:05, last rule update 10:00, settings updated
                        // 09:00 and equal counts gives a cache hit. If settings change at 10:10
                        // instead, the entry is dropped and rebuilt.
                        if (existingEntry.CreatedAt > settling?.UpdatedAt)
                        {
                            _logger.LogDebug("cached entry have been created after last settings was updated, cache entry created at {CreatedAt} and setting was updated at {UpdatedAt}", existingEntry.CreatedAt, settling.UpdatedAt);
                            _logger.LogDebug("returning cached entry since it passed all checks.");
                            _logger.LogDebug("Exiting GetEnabledAndTransformedIDSRulesAsync successfully");
                            // A cache hit returns the stored warnings, so callers see the same
                            // status as when the entry was first built.
                            return new ServiceResponse<string>(true,
                                existingEntry.Warnings.Count > 0 ? ResponseStatus.IDSRulesCompilationWarnings : ResponseStatus.Ok,
                                existingEntry.Warnings,
                                existingEntry.FinalRulesString);
                        }

                        _logger.LogDebug("cached entry is created ({CreatedAt}) before last setting were updated ({UpdatedAt}), ignoring it...",
                            existingEntry.CreatedAt,
                            settling?.UpdatedAt);

                        _logger.LogDebug("Removing the stale cached entry.");
                        // The stale entry is removed before compiling, so a later failure cannot
                        // leave the outdated text in place.
                        _cache.Remove(cacheEntryName);
                        _logger.LogDebug("Stale cached entry removed.");

                    }
                    else
                    {
                        _logger.LogDebug("cached entry number of enabled rules ({DbCount}) is NOT equal to number of cached rules ({NumEnabledRules}), ignoring it...",
                            numEnabledRules,
                            existingEntry.NumEnabledRules);
                        _logger.LogDebug("Removing the stale cached entry.");
                        _cache.Remove(cacheEntryName);
                        _logger.LogDebug("Stale cached entry removed.");

                    }
                }
                else
                {
                    _logger.LogDebug("cached entry is created ({CreatedAt}) before last rule were updated ({UpdatedAt}), ignoring it...",
                        existingEntry?.CreatedAt,
                        lastUpdatedIDSRule.UpdatedAt);
                    _logger.LogDebug("Removing the stale cached entry.");
                    _cache.Remove(cacheEntryName);
                    _logger.LogDebug("Stale cached entry removed.");

                }
            }
            else
            {
                _logger.LogDebug("no cached entry found.");
            }

            _logger.LogDebug("starting creating the rules file...");
            var lockName = $"{cacheEntryName}.locked";
            var locked = "";
            // The lock entry's presence is all that matters here; its value is never read.
            if (_cache.TryGetValue(lockName, out locked))
            {
                // AWS callers get a distinct status with no rules text, while other callers get a
                // valid file that contains only comment lines.
                if (awsNetworkFirewallCompatible)
                {
                    _logger.LogDebug("BrameRix is still compiling the IDS Rules, please re-run this after couple of minutes.");
                    return new ServiceResponse<string>(true, ResponseStatus.IDSRulesCompilationUnderProcess, "BrameRix is still compiling the IDS Rules, please re-run this after couple of minutes.");
                }
                var msg = $"{finalRulestr}#Rule Compilation is still under process.{Environment.NewLine}";
                _logger.LogDebug("a lock with name: {Name} exists, skipping the compilation of the rules to allow other threads to finish.", lockName);
                _logger.LogDebug("Exiting GetEnabledAndTransformedIDSRulesAsync with empty response since rules compilation is still in process for cache entry: {Name}", cacheEntryName);
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: msg);
            }

            _logger.LogDebug("No lock with name {Name} found, creating one to prevent multiple threads from trying to compile the same rulset at the same time.", lockName);
            // The lock expires after 30 minutes, so a lock left behind still blocks compilation
            // for that suffix for at most that long.
            var lockOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(TimeSpan.FromMinutes(30));

            _logger.LogDebug("saving lock cache entry with name: {Name}.", lockName);
            _cache.Set(lockName, locked, lockOptions);
            // Recorded right after the lock is stored, so any exception from the query or
            // compilation below releases it in the catch block.
            heldLockName = lockName;

            _logger.LogDebug("retrieving enabled rules");
            // Ordering by SignatureId, SignatureRev and then Id gives GetFinalRulesStringAsync a
            // deterministic input order.
            IQueryable<IDSRule> idsrulesDb = _dbcontext.IDSRules.AsNoTracking()
                .Where(r => r.Status == SignatureStatus.Enabled)
                .Include(r => r.RuleAttributes)
                .Include(r => r.Category)
                .Include(r => r.Clusters)
                .OrderBy(r => r.SignatureId)
                .ThenBy(r => r.SignatureRev)
                .ThenBy(r => r.Id);

            // For a host cluster, a rule is kept when it targets all clusters, when it targets
            // selected clusters that include this one, or when it targets all clusters except
            // selected ones that exclude this one.
            if (HostCluster != null)
            {
                idsrulesDb = idsrulesDb.Where(r =>
                    r.WhereToDeploy == DeploymentTarget.AllClusters ||
                    (r.WhereToDeploy == DeploymentTarget.SelectedClusters && r.Clusters.Select(c => c.Id).Contains(HostCluster.Id)) ||
                    (r.WhereToDeploy == DeploymentTarget.AllExceptSelectedClusters && !r.Clusters.Select(c => c.Id).Contains(HostCluster.Id)));
            }
            var idsrules = await idsrulesDb.ToListAsync();
            _logger.LogDebug("{Count} IDS rule were retrieved, Iterating over them to compile the final rule string", idsrules.Count);

            // Data is a pair: Item1 holds (key, line) tuples for the file and Item2 holds (key,
            // message) tuples for warnings.
            var res = await GetFinalRulesStringAsync(idsrules, appSettings, awsNetworkFirewallCompatible, definedAwsRuleVariables);
            var finalRulesString = res.Data.Item1;
            var warnings = res.Data.Item2;
            // Lines are sorted by their key before joining, so the file order comes from that key
            // and not from the order the pairs were returned. No newline is added between the
            // header, which already ends with one, and the first rule.
            finalRulestr += string.Join(Environment.NewLine, finalRulesString.OrderBy(r => r.Item1).Select(r => r.Item2));

            _logger.LogDebug("finished creating the rules file...");

            //cache the result
            _logger.LogDebug("creating the cached entry.");
            var cacheEntry = new CachedRulesEntryDto()
            {
                CreatedAt = _dateTimeProvider.UtcNow,
                NumEnabledRules = idsrules.Count,
                FinalRulesString = finalRulestr,
                Warnings = warnings.OrderBy(r => r.Item1).Select(r => r.Item2).Distinct().ToList()
            };
            _logger.LogDebug("creating the cached entry with from a list of {EnabledCount} enabled rules with {WarningsCount} skipped rules.",
                idsrules.Count,
                warnings.Count);
            _logger.LogDebug("cached entry will expire in 360 minutes from now");
            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(TimeSpan.FromMinutes(360));

            _logger.LogDebug("saving cache entry with name: {Name}.", cacheEntryName);
            // The result is cached before the lock is removed, so a call arriving in between finds
            // the lock and not an empty cache.
            _cache.Set(cacheEntryName, cacheEntry, cacheEntryOptions);

            _logger.LogDebug("removing lock with name: {Name}.", lockName);
            // Removed only on this success path or in the catch block. The early returns above
            // this point run before any lock is set.
            _cache.Remove(lockName);

            _logger.LogDebug("Exiting GetEnabledAndTransformedIDSRulesAsync successfully");
            return new ServiceResponse<string>(true,
                warnings.Count > 0 ? ResponseStatus.IDSRulesCompilationWarnings : ResponseStatus.Ok,
                warnings.OrderBy(r => r.Item1).Select(r => r.Item2).Distinct().ToList(),
                finalRulestr);
        }
        catch (Exception e)
        {
            // Releasing the lock here lets the next call retry the compilation instead of waiting
            // up to 30 minutes for the lock to expire.
            if (heldLockName != null)
            {
                _cache.Remove(heldLockName);
            }
            // Only the message is logged at error level; the full exception, stack trace included,
            // goes to debug.
            _logger.LogError("Error in GetEnabledAndTransformedIDSRulesAsync: {msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<string>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                errorMessage: "Unexpected error encountered while getting IDS Rules");
        }
    }
}
