/*
 * Produces two rule payloads for a sensor instance identified by API key: a generated IP
 * reputation rules file and the instance's transformed detection rules. The IP reputation path
 * builds its file from a sorted list of source names. Both the file and that list are kept as
 * entries in the generated-file cache. Each entry is checked against indicator and setting
 * timestamps plus an enabled-indicator count, and is rebuilt under a per-key generation lease with
 * a second freshness check after the lease is granted. The detection-rules path hands cache-backed
 * generation to the rule service and then records on the instance when rules were last delivered.
 */
using BrameRix.Data;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services
{
    public partial class HostService : IHostService
    {
        /// <summary>
        /// Builds or reuses the IP reputation rules file shared by every host in the requesting
        /// host's config group. It validates the host and instance, reads the settings, and
        /// computes the freshness inputs. It serves the cached file if it is fresh, otherwise
        /// regenerates it under a lease. Any exception is logged and turned into a BackendError
        /// response.
        /// </summary>
        public async Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepRulesFileAsync(HostRulesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running GetHostSuricataIPrepRulesFileAsync");

                // Captured before any database read, so the build time committed with the file is
                // never later than the indicator and setting timestamps read afterwards.
                var buildBeganAt = _dateTimeProvider.UtcNow;

                // ensure "Host" exists, and is the only host with that API Key
                var host = await _dbcontext.Hosts.AsNoTracking()
                    .Where(h => h.ApiKey == input.APIKEY)
                    .Include(h => h.ConfGroup).ThenInclude(cg => cg.Cluster)
                    .Include(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                //Validate Inputs
                var validate = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
                // The validation's own status code and error summary are passed through unchanged.
                if (!validate.Success)
                {
                    return new ServiceResponse<GeneratedPayload>(false, validate.StatusCode, validate.ErrorSummary);
                }

                // get BrameRix settings
                var getAppSettingsResponse = await _settingsService.GetAppSettingsAsync();
                // A settings failure is reported as NotFound here, while the detection-rules
                // method reports the same failure as BackendError.
                if (!getAppSettingsResponse.Success)
                {
                    _logger.LogError("Could not get BrameRix settings.");
                    return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
                }

                // Disabled alerting is a successful response with a comment-only inline payload,
                // so the sensor still receives a valid rules file; nothing is read from or written
                // to the cache in this case.
                if (!getAppSettingsResponse.Data.IndicatorsAlertingIsEnabled.Value)
                {
                    _logger.LogDebug("Indicators Alerting is not Enabled.");
                    return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.Inline("#Disabled: Indicators Alerting is not Enabled"));
                }

                // capture the memo baseline: every name in the cached list is traceable to an IP-type indicator that
                // was enabled at a moment <= this timestamp (assuming the cached file is fresh). All other indicator
                // in the database are therefore provably outside the list and do not need to be scanned.
                var lastSelectedIndicatorUpdatedAt = await _dbcontext.Indicators.AsNoTracking()
                    .Where(i => i.Status == IndicatorStatus.Enabled)
                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                    .MaxAsync(i => (DateTime?)i.UpdatedAt);

                // Latest change time of any setting in the "IndicatorsAlerting" group; a change
                // there makes the cached file stale even when no indicator changed.
                var lastAlertingSettingUpdatedAt = await _dbcontext.Settings.AsNoTracking()
                    .Where(s => s.Group == "IndicatorsAlerting")
                    .MaxAsync(s => (DateTime?)s.UpdatedAt);

                // real residual-validity counter: a freshly enabled or disabled IP indicator changes this count
                // relative to the cached entry's recorded value, invalidating the cache even when its build time
                // is later than the selected indicators' UpdatedAt.
                var enabledIpIndicatorsCount = await _dbcontext.Indicators.AsNoTracking()
                    .Where(i => i.Status == IndicatorStatus.Enabled)
                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                    .CountAsync();

                // cluster-level cache key: every host in the same config group reads the same memo file. re-keying it
                // per host would force each host (e.g. all 50 workers in a cluster on the same update cadence) to
                // independently rescan and rebuild a per-host copy of the same list when worst case, even though the
                // underlying indicator set is shared. the memo is validated against UpdatedAt/settings before use.
                var cachedEntryName = $"cachedIPRepRules_cluster{host?.ConfGroup.Cluster.Id}_confgroup{host?.ConfGroup.Id}";
                // For cluster 3 and config group 7 the key is
                // "cachedIPRepRules_cluster3_confgroup7", so all hosts in that group share one
                // entry.
                _logger.LogDebug("cache entry name is: {Name}", cachedEntryName);

                // validity test for the cached source-name list, evaluated against directory-file columns only
                bool IsMemoFresh(GeneratedFileCacheEntry memoEntry)
                {
                    // memo file's build time must be later than the most recently changed selected indicator
                    if (lastSelectedIndicatorUpdatedAt != null && memoEntry.CreatedAt <= lastSelectedIndicatorUpdatedAt.Value.ToUniversalTime()) return false;
                    // memo file's build time must be later than the most recently changed IP-type setting
                    if (lastAlertingSettingUpdatedAt != null && memoEntry.CreatedAt <= lastAlertingSettingUpdatedAt.Value.ToUniversalTime()) return false;
                    // residual rebuild everything when the enabled IP indicator count differs from what the memo was built from
                    if (memoEntry.CachedItemsCount != enabledIpIndicatorsCount) return false;
                    return true;
                }

                // Fast path: a cached file that passes IsMemoFresh is streamed back as is, with no
                // lease and no rebuild; the entry details are discarded.
                if (_generatedFileCache.TryOpenFresh(cachedEntryName, IsMemoFresh, out var memoStream, out var _))
                {
                    _logger.LogDebug("returning cached entry since it passed all checks.");
                    return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(memoStream!));
                }

                // The lease is held until the method returns, covering the rebuild, the commit and
                // the read-back. Concurrent requests for the same key wait here and then usually
                // take the recheck below.
                using var generationLease = await _generatedFileCache.AcquireGenerationLeaseAsync(cachedEntryName, null);

                // recheck after acquiring lease in case some other process released the lease already after they updated.
                if (_generatedFileCache.TryOpenFresh(cachedEntryName, IsMemoFresh, out var memoStreamAfterWait, out var _))
                {
                    _logger.LogDebug("the IP reputation rules file for cache entry: {Name} was generated while waiting for the lease, returning it.", cachedEntryName);
                    return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(memoStreamAfterWait!));
                }

                // The nested call takes its own lease on a different key while this one is still
                // held. It returns the names together with the count they were built from, and
                // that count is committed with this file.
                var (sortedEnabledIpIndicatorSourceNamesFromDb, namesBuiltFromCount) =
                    await GetSortedEnabledIpIndicatorSourceNamesAsync(buildBeganAt, lastSelectedIndicatorUpdatedAt, enabledIpIndicatorsCount);

                // sorted distinct source names of the enabled IP-type indicators
                var listOfSourceIps = sortedEnabledIpIndicatorSourceNamesFromDb;

                //adding categories to the listOfSourceIps list
                
                string outboundIpRepRule = "alert ip $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound Connection to Malicious IP\"; flow:to_server, established; iprep:dst,{{IP_REP_CATEGORY}},=,{{INDICATOR_SCORE}}; priority:{{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip; sid:{{GENERATED_SID}}; rev:1;)";
                // Both templates fill the placeholders IP_REP_CATEGORY, INDICATOR_SCORE and
                // GENERATED_SID. The outbound rule matches on the destination address and the
                // inbound rule on the source address.
                string inboundIpRepRule = "alert ip $EXTERNAL_NET any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP\"; flow:to_server, established; iprep:src,{{IP_REP_CATEGORY}},=,{{INDICATOR_SCORE}}; priority:{{INDICATOR_SCORE}}; classtype: trojan-activity; target: dest_ip; sid:{{GENERATED_SID}}; rev:1;)";
                // SIDs start at 1900000 and grow by one per emitted rule across all categories and
                // both directions. With 6 source names plus the 2 appended entries, and both
                // directions enabled, 8 × 10 × 2 = 160 rules use SIDs 1900000 to 1900159.
                var sid = 1900000L;

                // The two generic entries are appended after the sorted names, so they always take
                // the last two category IDs. With six source names they become categories 7 and 8.
                listOfSourceIps.Add("BrameRix Indicator observed in multiple sources");

                //generic rule to trigger when any Indicator is seen
                listOfSourceIps.Add("BrameRix Indicator");
                
                // Everything is written through the cache writer for this key; disposing it ends
                // the write whether or not the commit was reached.
                await using (var payloadWriter = _generatedFileCache.BeginWrite(cachedEntryName))
                {
                    // leaveOpen keeps the cache stream alive when this StreamWriter is disposed.
                    // Disposal at the end of this block flushes the buffered text before
                    // CommitAsync runs; committing inside the block could record an incomplete
                    // file.
                    await using (var content = new StreamWriter(payloadWriter.Stream, PayloadEncoding, leaveOpen: true))
                    {
                        // build rules text file
                        await content.WriteAsync("#BrameRix Auto-generated IP Reputation Rules" + Environment.NewLine);

                        // Category IDs follow list position starting at 1. The first sorted source
                        // name becomes bramerix_ioc_category_1, and inserting a new source name
                        // renumbers every category after it.
                        long categoryId = 1;
                        // iterate through listOfSourceIps list and add Suricata rule text file
                        foreach (var category in listOfSourceIps)
                        {
                            // reset the score for categoryId
                            long score = 1;

                            // Scores 1 to 10 inclusive, each giving up to one outbound and one
                            // inbound rule. If both direction settings are off, the file holds
                            // only the header line.
                            while (score <= 10)
                            {
                                // check if AlertOnOutboundConnectionsToMaliciousIPs is set to true
                                if (getAppSettingsResponse.Data.AlertOnOutboundConnectionsToMaliciousIPs.Value)
                                {
                                    // add a new IDS alert with the appropriate msg, category and score for outbound
                                    string outboundRule = outboundIpRepRule.Replace("{{Msg}}", category).Replace("{{IP_REP_CATEGORY}}", $"bramerix_ioc_category_{categoryId}")
                                                                           .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                                                           .Replace("{{GENERATED_SID}}", sid.ToString());
                                    // Incremented right after use so that the next rule, in either
                                    // direction, never reuses this SID.
                                    sid++;

                                    await content.WriteAsync($"# Auto-generated by BrameRix: Alert on Outbound connections from $HOME_NET to $EXTERNAL_NET matching IOC from Source: {category} with Score = {score}{Environment.NewLine}{outboundRule}{Environment.NewLine}");
                                    _logger.LogDebug("Added IDS Rule to alert on Outbound Connections to Malicious IP Addresses since AlertOnOutboundConnectionsToMaliciousIPs is set to true");
                                }

                                // check if AlertOnInboundConnectionsFromMaliciousIPs is set to true
                                if (getAppSettingsResponse.Data.AlertOnInboundConnectionsFromMaliciousIPs.Value)
                                {
                                    // add a new IDS alert with the appropriate msg, SID, category and score for inbound
                                    string inboundRule = inboundIpRepRule.Replace("{{Msg}}", category).Replace("{{IP_REP_CATEGORY}}", $"bramerix_ioc_category_{categoryId}")
                                                                           .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                                                           .Replace("{{GENERATED_SID}}", sid.ToString());
                                    sid++;

                                    await content.WriteAsync($"# Auto-generated by BrameRix: Alert on Inbound connections from $EXTERNAL_NET to $HOME_NET matching IOC from Source: {category} with Score = {score}{Environment.NewLine}{inboundRule}{Environment.NewLine}");
                                    _logger.LogDebug("Added IDS Rule to alert on Inbound Connections from Malicious IP Addresses since AlertOnInboundConnectionsFromMaliciousIPs is set to true");
                                }

                                score++;
                            }

                            // Advanced once per list entry, after all ten scores are written for
                            // it.
                            categoryId++;

                        }
                    }

                    // Records the build start time and the indicator count the names came from. On
                    // later requests IsMemoFresh compares the entry's recorded count and write
                    // time against the live values.
                    await payloadWriter.CommitAsync(buildBeganAt, namesBuiltFromCount);
                }

                // re-open through the same fresh path now that the file is committed
                if (!_generatedFileCache.TryOpenFresh(cachedEntryName, _ => true, out var freshStream, out var _))
                {
                    // The always-true predicate skips freshness checks for the entry just
                    // committed under the lease. Reaching this branch means the committed file
                    // could not be opened.
                    return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Generated IP reputation rules file could not be read back from the cache.");
                }

                _logger.LogDebug("Exiting GetHostSuricataIPrepRulesFileAsync successfully");
                return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(freshStream!));
            }
            catch (Exception error)
            {
                // The lease and writers are released by their using scopes before this handler
                // returns the generic error.
                _logger.LogError(error, "Error in GetHostSuricataIPrepRulesFileAsync: {Msg}", error.Message);
                _logger.LogDebug(error.ToString());
                return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Unexpected error encountered while trying to generate IP Reputation Rules file.");
            }
        }


        /// <summary>
        /// Returns the enabled, transformed detection rules for one sensor instance. After a
        /// successful retrieval it stamps the instance's LastRulesUpdate and saves that column.
        /// </summary>
        public async Task<ServiceResponse<GeneratedPayload>> GetInstanceIDSRulesAsync(HostRulesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running GetInstanceIDSRulesAsync");

                // stamp the build-begins instant once; used as the cache TTL baseline and the indicator-staleness baseline
                var buildBeganAt = _dateTimeProvider.UtcNow;

                // ensure "Host" exists, and is the only host with that API Key
                var host = await _dbcontext.Hosts
                                                 .Where(h => h.ApiKey == input.APIKEY)
                                                 .Include(h => h.ConfGroup).ThenInclude(cg => cg.Cluster)
                                                 .Include(h => h.ServicesInstances)
                                                 .FirstOrDefaultAsync();

                //Validate Inputs
                var instance = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
                // This host query is tracked by the context, unlike the no-tracking query in the
                // IP reputation method.
                if (!instance.Success)
                {
                    return new ServiceResponse<GeneratedPayload>(false, instance.StatusCode, instance.ErrorSummary);
                }


                // get BrameRix settings
                var getAppSettingsResponse = await _settingsService.GetAppSettingsAsync();

                if (!getAppSettingsResponse.Success)
                {
                    _logger.LogError("Could not get app settings.");
                    return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Could not get app settings.");
                }

                // get enabled and transformed IDS rules for this instance (each call returns a stream into its own cache file)
                var entryName = $"cluster_{instance.Data.Host.ConfGroup.Cluster.Id}_confGroup_{instance.Data.Host.ConfGroup.Id}_host_{instance.Data.Host.Id}_instance_{instance.Data.Id}";
                // The cache entry name is per instance, for example
                // "cluster_3_confGroup_7_host_12_instance_40", so each instance gets its own
                // cached rules file. buildBeganAt is passed as the build time baseline.
                var finalRules = await _idsRuleService.GetEnabledAndTransformedIDSRulesAsync(getAppSettingsResponse.Data, entryName, false, [], instance.Data, requesterUpdatedAt: null, buildBeganAt: buildBeganAt);
                
                // handle error if data is null
                if (!finalRules.Success)
                {
                    _logger.LogError("Could not get final rules string.");
                    return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Could not get final rules string.");
                }

                // Stamped only after the rules were produced, so a failed retrieval leaves the
                // previous delivery time in place. A new UtcNow is read, so the stamp reflects
                // completion rather than buildBeganAt.
                instance.Data.LastRulesUpdate = _dateTimeProvider.UtcNow;
                // Marking only this property limits the SaveChanges update to the LastRulesUpdate
                // column.
                _dbcontext.Entry(instance.Data).Property(x => x.LastRulesUpdate).IsModified = true;

                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting GetInstanceIDSRulesAsync successfully");
                // The rule service's status code and payload are passed through as returned.
                return new ServiceResponse<GeneratedPayload>(true, finalRules.StatusCode, finalRules.Data);
            }
            catch (Exception error)
            {
                _logger.LogError(error, "Error in GetInstanceIDSRulesAsync: {Msg}", error.Message);
                _logger.LogDebug(error.ToString());
                return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Unexpected error encountered while trying to retrieve IDS Rules.");
            }
        }

        // resolve the shared cached list of distinct sorted source-names for ip-type indicators that are currently enabled.
        // returns a list in memory that is either freshly built from the database, or read out of the memoization cache entry.
        // the caller may receive a sorted list of source names e.g. ["alienvault", "blocklist.de", "firehol level 1", "firehol level 2", "firehol level 3", "tor exit"].
        private async Task<(List<string> SourceNames, long Count)> GetSortedEnabledIpIndicatorSourceNamesAsync(DateTime buildBeganAt, DateTime? lastIndicatorUpdatedAt, int enabledIpIndicatorsCount, long score = 0)
        {
            // A nonzero score skips the memo and rescans the names of every score, so the
            // categories are numbered as in the categories file; the count is the caller's.
            if(score != 0)
            {
                var (allSourceNames, _) = await GetIndicatorSourceNames(0);
                return (allSourceNames, enabledIpIndicatorsCount);
            }

            // validity test that does not open any file: build time of the cache file must dominate every indicator updatedat and the count must match
            bool IsMemoFresh(GeneratedFileCacheEntry memoEntry)
            {
                // Unlike the rules-file check, this check does not look at the
                // alerting settings; only indicator changes and the enabled count can invalidate
                // the name list.
                if (lastIndicatorUpdatedAt != null && memoEntry.CreatedAt <= lastIndicatorUpdatedAt.Value.ToUniversalTime()) return false;
                if (memoEntry.CachedItemsCount != enabledIpIndicatorsCount) return false;
                return true;
            }

            // fast path: memo file is present and fresh, read its lines
            if (_generatedFileCache.TryOpenFresh(IpRepSourceNamesCacheKey, IsMemoFresh, out var memoStream, out var memoEntry))
            {
                // The memo's recorded count is returned instead of the live one; IsMemoFresh has
                // already required the two to be equal.
                var cachedNames = await ReadSourceNamesAsync(memoStream!);
                return (cachedNames, memoEntry.CachedItemsCount);
            }

            // generation lease so only one request rebuilds this list at a time
            using var generationLease = await _generatedFileCache.AcquireGenerationLeaseAsync(IpRepSourceNamesCacheKey, null);

            // recheck after lease acquisition: a previous holder may have just finished writing the file
             if (_generatedFileCache.TryOpenFresh(IpRepSourceNamesCacheKey, IsMemoFresh, out var memoStreamAfterWait, out var memoEntryAfterWait))
            {
                var cachedNames = await ReadSourceNamesAsync(memoStreamAfterWait!);
                return (cachedNames, memoEntryAfterWait.CachedItemsCount);
            }

            // slow path: scan all enabled ip-type indicators, write the result into the memo, and return the fresh list
            var (sortedDistinctSourceNames, scannedCount) =
                await GetIndicatorSourceNames(0);

            // The writer lives until the method returns, so the lease and the writer both stay
            // open through the commit.
            await using var memoWriter = _generatedFileCache.BeginWrite(IpRepSourceNamesCacheKey);

            // Disposing this StreamWriter at the end of the block flushes the names into the cache
            // stream before CommitAsync, and leaveOpen keeps that stream usable for the commit.
            await using (var memoContentWriter = new StreamWriter(memoWriter.Stream, PayloadEncoding, leaveOpen: true))
            {
                foreach (var rawName in sortedDistinctSourceNames)
                {
                    await memoContentWriter.WriteAsync(rawName);
                    // one name per line
                    await memoContentWriter.WriteAsync('\n');
                }
            }
            // The scan's count is committed with the list, and later IsMemoFresh calls compare it
            // against the live enabled count.
            await memoWriter.CommitAsync(buildBeganAt, scannedCount);

            // On this path the caller gets the same list object that was just written to the memo.
            return (sortedDistinctSourceNames, scannedCount);
        }

        // one-name-per-line reader.
        private static async Task<List<string>> ReadSourceNamesAsync(Stream memoStream)
        {
            // An empty memo file yields an empty list.
            var names = new List<string>();
            // Disposing the reader also disposes memoStream, because StreamReader does not leave
            // its stream open by default.
            using var reader = new StreamReader(memoStream, PayloadEncoding);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null) names.Add(line);
            return names;
        }

        /// <summary>
        /// Sets LastIndicatorsUpdate to the current UTC time and saves immediately, marking only
        /// that one column as modified.
        /// </summary>
        private async Task StampInstanceLastIndicatorsUpdateAsync(HostServiceInstance instance)
        {
            instance.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(instance).Property(x => x.LastIndicatorsUpdate).IsModified = true;
            await _dbcontext.SaveChangesAsync();
        }
    }
}
