/*
 * Merges a batch of parsed IDS rules into the database for one rule source. For each signature ID
 * and revision it decides whether to insert a new rule, add a newer revision, import an older one
 * as history, or skip it. One query loads every stored revision whose SID appears in the batch,
 * with attributes, sources, category and clusters, and each batch item is matched in memory
 * against that snapshot. Entities and RuleChange audit records are only queued on the EF Core
 * context inside the loop, and nothing is written until the single SaveChangesAsync at the end.
 * Any exception returns a BackendError response instead of the per-rule outcome tuples.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BrameRix.Integrations.Aws;
using BrameRix.IoC;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using BrameRix.Providers.DateTimeProvider.Interfaces;
using BrameRix.ReturnModels;
using System;
using BrameRix.Constants;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrameRix.Services.Interfaces;
using BrameRix.Exceptions;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Helpers;
using BrameRix.Extensions.DateExtension;
using BrameRix.Models.HelperModels;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.UpdateSourceCommandHandlers.Interfaces;


// disable warning CS8073: The result of the expression is always 'true' since a value of type was never equal to 'null'
#pragma warning disable CS8073

namespace BrameRix.Services
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// statusForNewRule accepts "Enabled" or "Review", statusForNewRuleRev accepts
        /// "KeepCurrentStatus", "Enabled" or "Review", and statusForCurrentRuleRev accepts
        /// "Expired" or "Enabled". Each is compared with ==, which is an exact, case-sensitive
        /// match, and any other value takes a logged fallback. whereToDeploy and clusters are
        /// applied to brand-new rules and to imported older revisions. A newer revision inherits
        /// both from the previous stored revision instead.
        /// </summary>
        public async Task<ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>> AddOrUpdateIdsRuleInDbAsync(
        ICollection<(IDSRule, ICollection<RuleAttribute>)> rulesBatch,
        long idsRuleSourceId,
        string idsRuleSourceName,
        string statusForNewRule,
        string statusForNewRuleRev,
        string statusForCurrentRuleRev,
        bool importOldRuleRev,
        string changedBy,
        WhereToDeploy whereToDeploy,
        ICollection<Cluster> clusters)
        {
            _logger.LogDebug("Running AddOrUpdateIdsRuleInDbAsync");
            try
            {
                // Fetch Existing Rules in Db
                var rulesBatchSignatureIDs = rulesBatch.Select(x => x.Item1.SignatureId).ToList();
                // Contains on a local list becomes an SQL IN clause, so one round trip covers the
                // whole batch. The includes are needed because later branches read RuleSources,
                // Category, Clusters and RuleAttributes of stored revisions. The list is a
                // snapshot that is not updated during the loop. If the batch holds two entries
                // whose SID is absent from the database, both take the new-rule branch.
                List<IDSRule> rulesInDb = await _dbcontext.IDSRules
                    .Where(r => rulesBatchSignatureIDs.Contains(r.SignatureId))
                    .Include(r => r.RuleAttributes) // eager load RuleAttributes associated with this rule
                    .Include(r => r.RuleSources) // eager load RuleSources associated with this rule
                    .Include(r => r.Category) // eager load Category associated with this rule
                    .Include(r => r.Clusters) // eager load Clusters associated with this rule
                    .ToListAsync();

                // Every branch below adds exactly one tuple, so the result has one entry per batch
                // item, in batch order. The string is null for added rules and holds a reason for
                // skipped ones.
                ICollection<(IDSRule, ResponseStatus, string)> result = new List<(IDSRule, ResponseStatus, string)>();

                foreach (var ruleItem in rulesBatch)
                {
                    _logger.LogTraceIfDebugBuild("working on rule with SID: {sid} ,Msg: {msg}, source code: {code}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureMessage, ruleItem.Item1.SignatureSourceCode);
                    // Collects all stored revisions of this SID, possibly several. Example: SID
                    // 2001 stored with revs 3 and 5 yields two entries here and goes to the else
                    // branch.
                    var ruleInDb = rulesInDb.Where(r => r.SignatureId == ruleItem.Item1.SignatureId).ToList();
                    // Check if rule not exist 
                    if (!ruleInDb.Any())
                    {
                        _logger.LogTraceIfDebugBuild("IDS Rule with SID: {sid} ,Msg: {msg} dose not exist in database", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureMessage);
                        // Set signature status
                        if (statusForNewRule == "Enabled")
                        {
                            ruleItem.Item1.Status = SignatureStatus.Enabled;
                            _logger.LogTraceIfDebugBuild("IDS Rule status set to: Enabled");
                        }
                        else if (statusForNewRule == "Review")
                        {
                            ruleItem.Item1.Status = SignatureStatus.Review;
                            _logger.LogTraceIfDebugBuild("IDS Rule status set to: Review");
                        }
                        else
                        {
                            // Any value other than exactly "Enabled" or "Review" lands here,
                            // including "enabled" in lower case. The rule is still inserted with
                            // Review status, and the event is logged at error level.
                            _logger.LogError("unknown statusForNewRules value {StatusForNewRule}, IDS Rule status set to: Review, rule: {Rule}", statusForNewRule, ruleItem.Item1.SignatureSourceCode);
                            ruleItem.Item1.Status = SignatureStatus.Review;
                        }
                        // Set deployment location
                        ruleItem.Item1.WhereToDeploy = whereToDeploy;
                        // For Device deployment the clusters argument is ignored, and the rule
                        // keeps whatever Clusters the incoming object already carries. Otherwise
                        // the caller's collection instance is assigned, so every new rule in the
                        // batch shares that same collection.
                        if (whereToDeploy != WhereToDeploy.Device)
                        {
                            ruleItem.Item1.Clusters = clusters;
                        }
                        // Set timestamp fields
                        ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                        ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Add new rule 
                        _logger.LogTraceIfDebugBuild("adding rule to database sid (rev):{sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                        // AddAsync only starts tracking; the row and its generated key are
                        // produced by the SaveChangesAsync at the end. The attributes, source and
                        // links below reference the rule through the IDSRule navigation rather
                        // than a key value, and EF Core resolves the foreign key when saving them
                        // together.
                        await _dbcontext.IDSRules.AddAsync(ruleItem.Item1);

                        // Add attributes
                        foreach (var attr in ruleItem.Item2)
                        {
                            // A fresh RuleAttribute is built from each parsed one, copying only
                            // Type, Name and Value and linking it to the rule being added.
                            await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute()
                            {
                                Type = attr.Type,
                                Name = attr.Name,
                                Value = attr.Value,
                                IDSRule = ruleItem.Item1
                            });
                            _logger.LogTraceIfDebugBuild("added attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                        }

                        _logger.LogTraceIfDebugBuild("Adding Rule Source");
                        // Each newly inserted rule gets one RuleSource carrying the name of the
                        // source this batch came from.
                        await _dbcontext.RuleSources.AddAsync(new RuleSource()
                        {
                            IDSRule = ruleItem.Item1,
                            Name = idsRuleSourceName,
                            CreatedAt = _dateTimeProvider.UtcNow,
                            UpdatedAt = _dateTimeProvider.UtcNow
                        });

                        // add rule change for new rule
                        _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule with SID: {SID} and Rev: {Rev}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                        // An audit record with a null OldValue marks the rule as new. It gets its
                        // own UUIDv7 correlation id because this change is not grouped with any
                        // other record.
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange()
                        {
                            SignatureId = ruleItem.Item1.SignatureId,
                            ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                            SignatureRev = ruleItem.Item1.SignatureRev,
                            ChangeType = RuleChangeType.NewRuleAdded,
                            ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                            OldValue = null,
                            NewValue = ruleItem.Item1.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });
                        // update status
                        result.Add((ruleItem.Item1, ResponseStatus.RuleAdded, null));
                    }
                    else // if exist, check SID & rev existence
                    {
                        // This matches the same SID with the same revision already stored. The
                        // rule text and status are neither compared nor updated; only the source
                        // bookkeeping below can change.
                        var ruleSIDExist = ruleInDb.Find(r => r.SignatureRev == ruleItem.Item1.SignatureRev);
                        // if exist
                        if (ruleSIDExist != null)
                        {
                            // update existing rule RuleSource Name
                            RuleSource? ruleSource = ruleSIDExist.RuleSources
                               .FirstOrDefault(s => s.Name == idsRuleSourceName);
                            // Sources match by exact Name. If this source already lists the
                            // revision, only UpdatedAt is bumped and that single property is
                            // flagged modified, so the save updates just that column.
                            if (ruleSource != null)
                            {
                                _logger.LogTraceIfDebugBuild("Updating Rule Source UpdatedAt field");
                                // update UpdatedAt of existing RuleSource
                                ruleSource.UpdatedAt = _dateTimeProvider.UtcNow;
                                // mark it as modified
                                _dbcontext.Entry(ruleSource).Property(x => x.UpdatedAt).IsModified = true;
                            }
                            else
                            {
                                _logger.LogTraceIfDebugBuild("Adding Rule Source");
                                // The comma-joined list of source names is taken before the new
                                // source is queued, and it becomes the audit OldValue.
                                var oldRuleSourceNames = string.Join(",", ruleSIDExist.RuleSources.Select(s => s.Name));
                                await _dbcontext.RuleSources.AddAsync(new RuleSource()
                                {
                                    IDSRule = ruleSIDExist,
                                    Name = idsRuleSourceName,
                                    CreatedAt = _dateTimeProvider.UtcNow,
                                    UpdatedAt = _dateTimeProvider.UtcNow
                                });

                                // The names are joined again after the AddAsync call, from the
                                // same RuleSources navigation, to serve as the audit NewValue.
                                var newRuleSourceNames = string.Join(",", ruleSIDExist.RuleSources.Select(s => s.Name));
                                // add rule change for new rule source
                                _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule source with SID: {SID} and Rev: {Rev}, Source: {Source}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, idsRuleSourceName);
                                // This is recorded as a revision update on the RuleSources item
                                // rather than as a rule addition, with its own correlation id.
                                await _dbcontext.RuleChanges.AddAsync(new RuleChange()
                                {
                                    SignatureId = ruleItem.Item1.SignatureId,
                                    ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                                    SignatureRev = ruleItem.Item1.SignatureRev,
                                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                                    ChangedItem = RuleChangedItem.RuleSources,
                                    OldValue = oldRuleSourceNames,
                                    NewValue = newRuleSourceNames,
                                    CreatedBy = changedBy,
                                    CreatedAt = _dateTimeProvider.UtcNow
                                });

                            }
                            _logger.LogTraceIfDebugBuild("Skipped adding rule (same SID & Rev exists in DB) sid (rev): {sid} ({rev}) ,msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                            // update status
                            result.Add((ruleItem.Item1, ResponseStatus.RuleSkipped, "same SID and Revision already exist."));
                        }
                        else // same SID and new Rev (not exist in db)
                        {
                            // Check latest Rev (older Rev can come as source is new)
                            _logger.LogTraceIfDebugBuild("Rule has existing SID ({sid}) but different Rev ({rev})", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                            // ruleInDb is non-empty in this branch, so First cannot throw.
                            // Ordering by SignatureRev descending picks the highest stored
                            // revision, for example 5 from revs 3 and 5.
                            var ruleInDbLatestRev = ruleInDb.OrderByDescending(r => r.SignatureRev).First();

                            // Equality cannot occur here, because an exact revision match already
                            // took the branch above. With stored revs 3 and 5, incoming rev 7
                            // enters this branch, while incoming rev 4 goes to the older-revision
                            // branch further down.
                            if (ruleItem.Item1.SignatureRev > ruleInDbLatestRev.SignatureRev)
                            {
                                _logger.LogTraceIfDebugBuild("Rule Rev ({rev}) is newer than one in database", ruleItem.Item1.SignatureRev);
                                // Set signature status
                                if (statusForNewRuleRev == "KeepCurrentStatus")
                                {
                                    // KeepCurrentStatus copies the status of the highest stored
                                    // revision, whatever that status is, Expired included.
                                    ruleItem.Item1.Status = ruleInDbLatestRev.Status;
                                    _logger.LogTraceIfDebugBuild("keeping rule status to the same status ({status}) of previous rule revision ({rev})", ruleInDbLatestRev.Status, ruleInDbLatestRev.SignatureRev);

                                }
                                else if (statusForNewRuleRev == "Enabled")
                                {
                                    ruleItem.Item1.Status = SignatureStatus.Enabled;
                                    _logger.LogTraceIfDebugBuild("Rule status set to: Enabled");
                                }
                                else if (statusForNewRuleRev == "Review")
                                {
                                    ruleItem.Item1.Status = SignatureStatus.Review;
                                    _logger.LogTraceIfDebugBuild("Rule status set to: Review");
                                }
                                else // should not happen
                                {
                                    ruleItem.Item1.Status = SignatureStatus.Review;
                                    // Any unrecognised value, including a case variant, gives the
                                    // new revision Review status and is logged as a warning.
                                    _logger.LogWarning("Unknown statusForNewRuleRev, new rule revision assigned review status, observed status: {StatusForNewRuleRev}, rule: {Code}", statusForNewRuleRev, ruleItem.Item1.SignatureSourceCode);
                                }
                                // copy ids-rules related fields 

                                if (ruleInDbLatestRev.Category != null)
                                {
                                    // Each tuning field is copied only when the previous revision
                                    // has a value. A value the parser set on the incoming rule
                                    // therefore survives when the stored one is null, and is
                                    // overwritten otherwise. Category is assigned as a reference
                                    // to the stored entity, so both revisions point to the same
                                    // category.
                                    _logger.LogTraceIfDebugBuild("Copying IDS Rule Category settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.Category = ruleInDbLatestRev.Category;
                                }
                                if (ruleInDbLatestRev.SignatureAction != null)
                                {
                                    _logger.LogTraceIfDebugBuild("Copying Signature Action settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.SignatureAction = ruleInDbLatestRev.SignatureAction;
                                }
                                if (ruleInDbLatestRev.SignaturePriority != null)
                                {
                                    _logger.LogTraceIfDebugBuild("Copying Signature Priority settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.SignaturePriority = ruleInDbLatestRev.SignaturePriority;
                                }
                                if (ruleInDbLatestRev.SignatureTarget != null)
                                {
                                    _logger.LogTraceIfDebugBuild("Copying Signature Target settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.SignatureTarget = ruleInDbLatestRev.SignatureTarget;
                                }
                                if (ruleInDbLatestRev.SignatureThreshold != null)
                                {
                                    _logger.LogTraceIfDebugBuild("Copying Signature Threshold settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.SignatureThreshold = ruleInDbLatestRev.SignatureThreshold;
                                }
                                if (ruleInDbLatestRev.Software != null)
                                {
                                    _logger.LogTraceIfDebugBuild("Copying Signature Software settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                    ruleItem.Item1.Software = ruleInDbLatestRev.Software;
                                }
                                // Copy attributes
                                _logger.LogTraceIfDebugBuild("Copying Old Attributes from previous rule with with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                // Attributes of the previous revision are cloned into a local list
                                // first, so parsed attributes can be merged into it by Name and
                                // Type before anything is queued.
                                var attrs = new Collection<RuleAttribute>();
                                foreach (var attr in ruleInDbLatestRev.RuleAttributes)
                                {
                                    attrs.Add(new RuleAttribute()
                                    {
                                        Type = attr.Type,
                                        Name = attr.Name,
                                        Value = attr.Value,
                                        IDSRule = ruleItem.Item1
                                    });
                                    _logger.LogTraceIfDebugBuild("Added Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                                }
                                // add rule source
                                _logger.LogTraceIfDebugBuild("Adding Rule Source");
                                // The new revision gets only the current batch's source; sources
                                // listed on the previous revision are not carried over.
                                await _dbcontext.RuleSources.AddAsync(new RuleSource()
                                {
                                    IDSRule = ruleItem.Item1,
                                    Name = idsRuleSourceName,
                                    CreatedAt = _dateTimeProvider.UtcNow,
                                    UpdatedAt = _dateTimeProvider.UtcNow
                                });


                                // add newly parsed attributes, update values of the ones already copied
                                _logger.LogTraceIfDebugBuild("Adding newly parsed attributes");
                                foreach (var attr in ruleItem.Item2)
                                {
                                    // Matching uses Name and Type together. Example: copied (Type
                                    // A, Name foo, Value 1) and parsed (A, foo, 2) update the
                                    // value to 2, while parsed (B, foo, x) is appended as a
                                    // separate attribute. Copied attributes absent from the parsed
                                    // list are kept unchanged.
                                    var attrNameExist = attrs.Where(ra => ra.Name == attr.Name && ra.Type == attr.Type);
                                    if (!attrNameExist.Any())
                                    {
                                        attrs.Add(new RuleAttribute()
                                        {
                                            Type = attr.Type,
                                            Name = attr.Name,
                                            Value = attr.Value,
                                            IDSRule = ruleItem.Item1
                                        });
                                        _logger.LogTraceIfDebugBuild("Added Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                                    }
                                    else
                                    {
                                        // When the copied list holds several entries with the same
                                        // Name and Type, only the first one receives the parsed
                                        // value.
                                        attrNameExist.First().Value = attr.Value;
                                        _logger.LogTraceIfDebugBuild("Updated Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                                    }
                                }
                                _logger.LogTraceIfDebugBuild("Copying Signature WhereToDeploy settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                // Deployment target and clusters come from the previous revision,
                                // so the whereToDeploy and clusters arguments have no effect in
                                // this branch.
                                ruleItem.Item1.WhereToDeploy = ruleInDbLatestRev.WhereToDeploy;

                                _logger.LogTraceIfDebugBuild("Copying Signature Clusters settings from previous rule with revision: {rev}", ruleInDbLatestRev.SignatureRev);
                                // This assigns the previous revision's Clusters collection
                                // instance itself to the new revision.
                                ruleItem.Item1.Clusters = ruleInDbLatestRev.Clusters;
                                // Set timestamp fields
                                ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                                ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;
                                // Add new rule revision
                                _logger.LogTraceIfDebugBuild("Adding Rule to database");
                                await _dbcontext.IDSRules.AddAsync(ruleItem.Item1);
                                // add attributes to db
                                _logger.LogTraceIfDebugBuild("Adding Rule Attributes to database");
                                // Only the merged list is queued, so the parsed attribute objects
                                // are used solely as value sources.
                                foreach (var attr in attrs)
                                {
                                    await _dbcontext.RuleAttributes.AddAsync(attr);
                                }

                                _logger.LogTraceIfDebugBuild("Added rule to database sid (rev): {sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);

                                // add rule change for new rule revision
                                _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule revision: {Rev} for SID: {SID}", ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureId);
                                // One correlation id is shared by this record and by the status
                                // change of the previous revision below, tying both to the same
                                // import step.
                                var changeCorrelationId = UuidExtensions.Uuid7.Guid();
                                await _dbcontext.RuleChanges.AddAsync(new RuleChange()
                                {
                                    SignatureId = ruleItem.Item1.SignatureId,
                                    ChangesCorrelationId = changeCorrelationId,
                                    SignatureRev = ruleItem.Item1.SignatureRev,
                                    ChangeType = RuleChangeType.NewRuleRevisionAdded,
                                    ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                                    OldValue = ruleInDbLatestRev.SignatureSourceCode,
                                    NewValue = ruleItem.Item1.SignatureSourceCode,
                                    CreatedBy = changedBy,
                                    CreatedAt = _dateTimeProvider.UtcNow
                                });

                                // Update current rule Rev status
                                _logger.LogTraceIfDebugBuild("Updating current rule (sid: {SID}) revision ({Rev}) status", ruleInDbLatestRev.SignatureId, ruleInDbLatestRev.SignatureRev);
                                _dbcontext.Attach(ruleInDbLatestRev);
                                // The previous revision's status string is captured before any
                                // change, for the log text and the audit OldValue.
                                var ruleInDbCurrentStatusStr = Utils.GetSignatureStatusAsString(ruleInDbLatestRev.Status);
                                // The status is changed only when it differs from the requested
                                // one. If the stored revision is already Expired and "Expired" is
                                // requested, no branch runs and the status stays. UpdatedAt is
                                // still refreshed, and an audit record whose old and new values
                                // are equal is still written.
                                if (statusForCurrentRuleRev == "Expired" && ruleInDbLatestRev.Status != SignatureStatus.Expired)
                                {
                                    ruleInDbLatestRev.Status = SignatureStatus.Expired;
                                    _logger.LogTraceIfDebugBuild("Current Rule Revision status is updated from {CurrentStatus} to: Expired", ruleInDbCurrentStatusStr);
                                }
                                else if (statusForCurrentRuleRev == "Enabled" && ruleInDbLatestRev.Status != SignatureStatus.Enabled)
                                {
                                    ruleInDbLatestRev.Status = SignatureStatus.Enabled;
                                    _logger.LogTraceIfDebugBuild("Current Rule Revision status is updated from {CurrentStatus} to: Enabled", ruleInDbCurrentStatusStr);
                                }
                                else if (statusForCurrentRuleRev != "Expired" && statusForCurrentRuleRev != "Enabled") // should not happen
                                {
                                    // Any value other than exactly "Expired" or "Enabled" expires
                                    // the previous revision and logs a warning.
                                    ruleInDbLatestRev.Status = SignatureStatus.Expired;
                                    _logger.LogWarning("Unknown StatusForCurrentRuleRev: {StatusForCurrentRuleRev}, Current Rule Revision status is updated from {CurrentStatus} to: Expired, rule: {Code}", statusForCurrentRuleRev, ruleInDbCurrentStatusStr, ruleItem.Item1.SignatureSourceCode);
                                }
                                ruleInDbLatestRev.UpdatedAt = _dateTimeProvider.UtcNow;
                                // Flagging only Status and UpdatedAt as modified limits the update
                                // of the stored revision to these two columns.
                                _dbcontext.Entry(ruleInDbLatestRev).Property(x => x.Status).IsModified = true;
                                _dbcontext.Entry(ruleInDbLatestRev).Property(x => x.UpdatedAt).IsModified = true;

                                // add rule change for old rule rev status change
                                _logger.LogTraceIfDebugBuild("Adding a rule change for a the old revision: {Rev} for SID: {SID}", ruleInDbLatestRev.SignatureRev, ruleInDbLatestRev.SignatureId);
                                // This audits the status change of the previous revision under the
                                // shared correlation id. OldValue and NewValue are status strings,
                                // not rule text.
                                await _dbcontext.RuleChanges.AddAsync(new RuleChange()
                                {
                                    SignatureId = ruleInDbLatestRev.SignatureId,
                                    ChangesCorrelationId = changeCorrelationId,
                                    SignatureRev = ruleInDbLatestRev.SignatureRev,
                                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                                    ChangedItem = RuleChangedItem.Status,
                                    OldValue = ruleInDbCurrentStatusStr,
                                    NewValue = Utils.GetSignatureStatusAsString(ruleInDbLatestRev.Status),
                                    CreatedBy = changedBy,
                                    CreatedAt = _dateTimeProvider.UtcNow
                                });
                                // The new revision's outcome is reported; the status change of the
                                // previous revision appears only in the audit records.
                                result.Add((ruleItem.Item1, ResponseStatus.NewRuleRevAdded, null));
                            }
                            else // rev is older than the one we have
                            {
                                _logger.LogTraceIfDebugBuild("Rule has existing SID ({sid}) and older revision ({rev}) than the one we currently have.", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);

                                // The incoming revision is lower than the highest stored one, for
                                // example 4 against stored 5. With importOldRuleRev false it is
                                // only reported as skipped; with true it is stored as history.
                                if (importOldRuleRev)
                                {
                                    _logger.LogTraceIfDebugBuild("ImportOldRuleRev is set to {importOldRuleRev} so we are importing this old rule", importOldRuleRev);
                                    // Set old rule status 
                                    ruleItem.Item1.Status = SignatureStatus.Expired;
                                    // Imported older revisions are always stored as Expired,
                                    // regardless of statusForNewRule or statusForNewRuleRev.
                                    _logger.LogTraceIfDebugBuild("imported old rule revisions status set to: Expired");
                                    // add rule source
                                    _logger.LogTraceIfDebugBuild("Adding Rule Source");
                                    await _dbcontext.RuleSources.AddAsync(new RuleSource()
                                    {
                                        IDSRule = ruleItem.Item1,
                                        Name = idsRuleSourceName,
                                        CreatedAt = _dateTimeProvider.UtcNow,
                                        UpdatedAt = _dateTimeProvider.UtcNow
                                    });
                                    // Set deployment location
                                    ruleItem.Item1.WhereToDeploy = whereToDeploy;
                                    // As for a brand-new rule, deployment and clusters come from
                                    // the arguments. No tuning fields or attributes are copied
                                    // from stored revisions; only the parsed attributes are added.
                                    if (whereToDeploy != WhereToDeploy.Device)
                                    {
                                        ruleItem.Item1.Clusters = clusters;
                                    }
                                    // Set timestamp fields
                                    ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                                    ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;
                                    // Add new rule 
                                    _logger.LogTraceIfDebugBuild("Adding Old Rule to database sid (rev):{sid} ({rev}) ,msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                                    // Add is the synchronous counterpart of AddAsync; both only
                                    // queue the entity until the final save.
                                    _dbcontext.IDSRules.Add(ruleItem.Item1);

                                    // Add attributes
                                    foreach (var attr in ruleItem.Item2)
                                    {
                                        await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute()
                                        {
                                            Type = attr.Type,
                                            Name = attr.Name,
                                            Value = attr.Value,
                                            IDSRule = ruleItem.Item1
                                        });
                                        _logger.LogTraceIfDebugBuild("added attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                                    }

                                    // add rule change for a new rule revision added (old)
                                    _logger.LogTraceIfDebugBuild("Adding a rule change for adding an old revision: {Rev} for rule: {SID}", ruleInDbLatestRev.SignatureRev, ruleInDbLatestRev.SignatureId);
                                    // OldValue is null, as for a brand-new rule, and the
                                    // ChangeType OldRuleRevisionAdded distinguishes the two cases
                                    // in the audit trail.
                                    await _dbcontext.RuleChanges.AddAsync(new RuleChange()
                                    {
                                        SignatureId = ruleItem.Item1.SignatureId,
                                        ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                                        SignatureRev = ruleItem.Item1.SignatureRev,
                                        ChangeType = RuleChangeType.OldRuleRevisionAdded,
                                        ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                                        OldValue = null,
                                        NewValue = ruleItem.Item1.SignatureSourceCode,
                                        CreatedBy = changedBy,
                                        CreatedAt = _dateTimeProvider.UtcNow
                                    });
                                    result.Add((ruleItem.Item1, ResponseStatus.OldRuleRevAdded, null));
                                }
                                else
                                {
                                    _logger.LogTraceIfDebugBuild("Skipped adding rule (older revision) sid (rev): {sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                                    // Nothing is queued for this item; only the skip reason
                                    // reaches the caller.
                                    result.Add((ruleItem.Item1, ResponseStatus.RuleSkipped, "Rule Skipped, Old Revision."));
                                }

                            }
                        }
                    }
                }
                _logger.LogDebug("saving changes to database");
                // All inserts, updates and audit records queued in the loop are written here in
                // one call. If it throws, the catch below returns a failure without the per-rule
                // tuples.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting AddOrUpdateIdsRuleInDbAsync successfully");
                // The overall response is successful even when some or all tuples report
                // RuleSkipped; callers must inspect each tuple.
                return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(true, ResponseStatus.Ok, result);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged at error level, and the full exception
                // text, including the stack trace, goes to debug level. The caller receives a
                // fixed message rather than the exception text.
                _logger.LogError("Error in AddOrUpdateIdsRuleInDbAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding rule to Database.");
            }
        }
    }
}
