/*
 * Manages stored intrusion-detection rules: bulk import of parsed rules with their attributes,
 * bulk status and category changes with an audit trail, single-rule status and attribute edits,
 * source normalization through the parser, and read models for the change history and UI lookup
 * tables. The bulk changes first select rules either from explicitly chosen signature IDs, each
 * checked through a settings lookup, or from a filter query built by ExecuteQuery. They then hand
 * that query to ProcessGroupWithOverridenNavProps, which the callers treat as failed when it
 * returns TimeSpan.MinValue. Changes are grouped by a correlation Guid, which GetRuleChanges later
 * uses to show each operation as one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Extensions;
using BrameRix.Extensions.SourceCodeProcessor;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.DbContextProvider;
using BrameRix.Services.IDSRuleService.IDSRuleParserService;
using BrameRix.Services.SettingsProvider;
using BrameRix.Services.CategoryProviderService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Rules are keyed by SignatureId and SignatureRev. An unknown signature, or a known
        /// signature with a new revision, is inserted as a new row. A known signature and revision
        /// pair only gains the incoming attributes it lacks. Work is split into chunks of
        /// batchSize, and each chunk is saved on its own, so a failure in a later chunk leaves
        /// earlier chunks already committed.
        /// </summary>
        public async Task LoadRulesToDatabase(ICollection<(IDSRule, ICollection<RuleAttribute>)> rules)
        {
            List<IDSRule> existingRules;
            const int batchSize = 500;

            // Chunk yields arrays, which satisfy ICollection, so rulesBatch.Count is available for
            // the log line below.
            foreach (ICollection<(IDSRule, ICollection<RuleAttribute>)> rulesBatch in rules.Chunk(batchSize))
            {
                // Prepare a list of signature IDs to query database in one go
                var rulesBatchSignatureIDs = rulesBatch.Select(r => r.Item1.SignatureId).ToList();

                // Fetch existing rules for the signature IDs in the current batch
                existingRules = await _dbcontext.IDSRules
                    .Include(r => r.RuleAttributes)
                    .Include(r => r.RuleSources)
                    .Include(r => r.Category)
                    .Include(r => r.DeploymentTemplate)
                    .Where(r => rulesBatchSignatureIDs.Contains(r.SignatureId))
                    .ToListAsync();

                // Process each rule in the batch
                foreach (var ruleItem in rulesBatch)
                {
                    // Check if a rule with the same Signature ID already exists
                    var matchingRule = existingRules.FirstOrDefault(r => r.SignatureId == ruleItem.Item1.SignatureId);
                    // existingRules is fetched once per batch, before this loop. Two incoming
                    // items with the same signature and revision in one batch therefore both take
                    // an insert branch, because a rule added earlier in the loop is not in that
                    // list.
                    if (matchingRule == null)
                    {
                        // The entity is tracked once it is added, so attributes appended to its
                        // collection afterwards are still inserted on the next SaveChangesAsync.
                        _dbcontext.IDSRules.Add(ruleItem.Item1);
                        foreach (var ra in ruleItem.Item2)
                            ruleItem.Item1.RuleAttributes.Add(ra);
                    }
                    else
                    {
                        // If the matching rule exists but has a different revision number, add it as a new rule
                        var matchingRevision = existingRules.FirstOrDefault(r => r.SignatureId == ruleItem.Item1.SignatureId && r.SignatureRev == ruleItem.Item1.SignatureRev);
                        if (matchingRevision == null)
                        {
                            _dbcontext.IDSRules.Add(ruleItem.Item1);
                            foreach (var ra in ruleItem.Item2)
                                ruleItem.Item1.RuleAttributes.Add(ra);
                        }
                        else
                        {
                            // Same revision already stored: only attributes are merged, and the
                            // rule's other fields are left as they are in the database.
                            foreach (var attr in ruleItem.Item2)
                            {
                                // An attribute counts as already present when both Name and Type
                                // match. For example, an incoming Name "x" with a different Type
                                // is still added.
                                if (matchingRevision.RuleAttributes.Any(ra => ra.Name == attr.Name && ra.Type == attr.Type)) continue;
                                matchingRevision.RuleAttributes.Add(attr);
                            }
                        }
                    }
                }

                _logger.LogDebug("saving changes to database for batch of {Count} rules", rulesBatch.Count);
                // Save changes after processing each batch
                await _dbcontext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Changes SignatureStatus on every rule row picked by the input and writes RuleChange
        /// entries under one correlation id. Rows are picked by explicit SIDs when SelectedSIDs is
        /// non-null, otherwise by the status, category, classification and DB-version filters. A
        /// move to Deleted first drops every signature that has any AppLayerStandard revision, and
        /// reports those SIDs in the message.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeIDSRulesAction(ChangeIDSRulesActionInputDto input, string changedBy)
        {
            var correlationId = Guid.NewGuid();
            var now = DateTime.UtcNow;
            ServiceResponse<IQueryable<IDSRule>> query = new ();
            List<long> validSIDs = new();
            List<long> ignoredSIDs = new();
            if (input.SelectedSIDs != null)
            {
                // specific
                var tasks = input.SelectedSIDs.Select(sid => _settingsProvider.GetSettingsAsync(SWA.WASIDS, sid, correlationId)).ToList();
                var res = await Task.WhenAll(tasks);
                // A SID is usable only when its settings lookup succeeded and returned the value
                // "1". The SID is read back from the setting's KeyName, not taken from the input
                // list, so KeyName must hold a number or long.Parse throws.
                validSIDs = res.Where(x => x.IsSuccessful && x.Data.Value == "1").Select(x => long.Parse(x.Data.KeyName)).ToList();
                // In this explicit mode, a SID whose lookup failed or did not return "1" is
                // ignored.
                ignoredSIDs = input.SelectedSIDs.Where(sid => !validSIDs.Contains(sid)).ToList();
                query.IsSuccessful = true;
                query.Data = _dbcontext.IDSRules.Where(r => validSIDs.Contains(r.SignatureId));
                query.CorrelationId = correlationId;
            }
            else
            {
                // blanket
                query = _dbcontext.ExecuteQuery(input.SignatureStatus, input.CategoryId, input.RuleClassification, input.SignatureDbVersion, null, _settingsProvider, correlationId);
            }

            // Any failure in building the selection is passed back unchanged, along with its
            // message, code and correlation id.
            if (query.IsSuccessful == false)
            {
                return new() { IsSuccessful = query.IsSuccessful, Message = query.Message, Code = query.Code, CorrelationId = query.CorrelationId };
            }

            var newStatusAsString = Enum.GetName(typeof(SignatureStatus), input.NewStatus);
            var signatureRevisionsToBeUpdatedCount = 0;

            // Check if rules affected by this operation are excluded and allowed to be deleted
            if (input.NewStatus == SignatureStatus.Deleted)
            {
                List<IDSRule> validRules;
                // In the delete path the list is rebuilt from scratch, so SIDs rejected by the
                // settings lookup are not reported. Only app-layer exclusions end up in the
                // response message.
                ignoredSIDs.Clear();
                var oneRevisionPerSid = await query.Data.OrderByDescending(r => r.SignatureRev).ToListAsync();
                var revisionsBySid = oneRevisionPerSid
                    .GroupBy(r => r.SignatureId, r => r, (sid, rules) => (sid, rules: rules.ToList(), count: rules.Count()))
                    .ToList();
                // Exclusion is decided per signature, not per revision. If any one revision of a
                // SID is AppLayerStandard, every revision of that SID is kept out of the deletion.
                validRules = revisionsBySid.Where(x => !x.rules.Any(r => r.RuleType == RuleType.AppLayerStandard)).SelectMany(x => x.rules).ToList();
                ignoredSIDs = revisionsBySid.Where(x => x.rules.Any(r => r.RuleType == RuleType.AppLayerStandard)).Select(x => x.sid).ToList();
                // Each kept revision adds the row count of its whole SignatureId. For example, one
                // SID with 3 kept revisions gives 3 × 3 = 9. The result is only used below as a
                // non-zero check.
                signatureRevisionsToBeUpdatedCount = validRules.ToList().Sum(r => _dbcontext.IDSRules.Where(r2 => r2.SignatureId == r.SignatureId).Count());

                // The query is rebuilt through ExecuteQuery from the input filters, restricted to
                // the SIDs of the kept rules. This holds in both explicit and blanket modes.
                query = _dbcontext.ExecuteQuery(input.SignatureStatus, input.CategoryId, input.RuleClassification, input.SignatureDbVersion, validRules.Select(r => r.SignatureId).ToList(), _settingsProvider, correlationId);
            }
            else
            {
                // Count() runs the selection query in the database, so an empty selection ends
                // here without any update.
                signatureRevisionsToBeUpdatedCount = query.Data.Count();
            }

            if (query.IsSuccessful == false || query.Data == null || signatureRevisionsToBeUpdatedCount < 1)
                return new() { IsSuccessful = false, Message = "No rule was updated. You don't know the limitations of your changesets.", Code = ErrorCodes.RESOURCE_NOT_FOUND, CorrelationId = query.CorrelationId };

            // The factory only sets SignatureStatus on the template rule. The callback adds a
            // RuleChange that carries the shared correlation id and the new status name, and
            // returns that entry's Id.
            var timeTakenForDbUpdate = await query.Data.ProcessGroupWithOverridenNavProps(async (r) => new IDSRule { SignatureStatus = input.NewStatus }, 5000, 0, (dbCtx) =>
            {
                var change = _dbcontext.RuleChanges.Add(new RuleChange { ChangesCorrelationId = correlationId, ChangedItem = RuleChangedItem.Status, ChangeType = RuleChangeType.StatusChanged, NewValue = newStatusAsString, CreatedBy = changedBy, CreatedAt = now });
                return change.Entity.Id;
            });

            // TimeSpan.MinValue is the failure signal from the bulk update. Any other value is
            // taken as success.
            if (timeTakenForDbUpdate == TimeSpan.MinValue)
            {
                _logger.LogError("Batch rules status update failed, very likely a db exception was handled", null);
                return new() { IsSuccessful = false, Message = "Your operation has failed, possibly due to invalid input. Please review it and try again.", Code = ErrorCodes.THIRD_PARTY_FAILURE, CorrelationId = query.CorrelationId };
            }

            var responseMssg = "Rule status has been updated. Other rules in the same revision chain have been adjusted accordingly. Please review your update.";

            // When any SIDs were excluded, this message replaces the generic success text, though
            // the remaining rules were still updated.
            if (ignoredSIDs != null && ignoredSIDs.Any())
            {
                responseMssg = $"The listed sids have been ignored because they are used in appLayer standard rules: {string.Join(",", ignoredSIDs)}";
            }

            return new() { IsSuccessful = true, Message = responseMssg, CorrelationId = query.CorrelationId };
        }

        /// <summary>
        /// Follows the same selection steps as ChangeIDSRulesAction. The target category must exist
        /// first, otherwise the method returns RESOURCE_NOT_FOUND before any rule is queried. There
        /// is no app-layer exclusion and no list of ignored SIDs.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeIDSRulesCategory(ChangeIDSRulesCategoryInputDto input, string changedBy)
        {
            var correlationId = Guid.NewGuid();
            var category = await _categoryProviderService.GetCategory(input.NewCategoryId, correlationId);
            if (category == null)
                return new() { IsSuccessful = false, Message = "Category not found.", Code = ErrorCodes.RESOURCE_NOT_FOUND, CorrelationId = correlationId };
            var now = DateTime.UtcNow;
            ServiceResponse<IQueryable<IDSRule>> query = new ();
            if (input.SelectedSIDs != null)
            {
                // specific
                var tasks = input.SelectedSIDs.Select(sid => _settingsProvider.GetSettingsAsync(SWA.WASIDS, sid, correlationId)).ToList();
                var res = await Task.WhenAll(tasks);
                var validSIDs = res.Where(x => x.IsSuccessful && x.Data.Value == "1").Select(x => long.Parse(x.Data.KeyName)).ToList();
                query.IsSuccessful = true;
                query.Data = _dbcontext.IDSRules.Where(r => validSIDs.Contains(r.SignatureId));
                query.CorrelationId = correlationId;
            }
            else
            {
                // blanket
                query = _dbcontext.ExecuteQuery(input.SignatureStatus, input.CategoryId, input.RuleClassification, input.SignatureDbVersion, null, _settingsProvider, correlationId);
            }

            if (query.IsSuccessful == false)
            {
                return new() { IsSuccessful = query.IsSuccessful, Message = query.Message, Code = query.Code, CorrelationId = query.CorrelationId };
            }

            var signatureRevisionsToBeUpdatedCount = query.Data.Count();
            if (query.IsSuccessful == false || query.Data == null || signatureRevisionsToBeUpdatedCount < 1)
                return new() { IsSuccessful = false, Message = "No rule was updated. You don't know the limitations of your changesets.", Code = ErrorCodes.RESOURCE_NOT_FOUND, CorrelationId = query.CorrelationId };

            // The category is applied as a navigation property on the template rule. The audit
            // entry stores the category Id as text in NewValue.
            var timeTakenForDbUpdate = await query.Data.ProcessGroupWithOverridenNavProps(async (r) => new IDSRule { Category = category }, 5000, 0, (dbCtx) =>
            {
                var change = _dbcontext.RuleChanges.Add(new RuleChange { ChangesCorrelationId = correlationId, ChangedItem = RuleChangedItem.Category, ChangeType = RuleChangeType.CategoryChanged, NewValue = category.Id.ToString(), CreatedBy = changedBy, CreatedAt = now });
                return change.Entity.Id;
            });

            if (timeTakenForDbUpdate == TimeSpan.MinValue)
            {
                _logger.LogError("Batch rules category update failed, very likely a db exception was handled", null);
                return new() { IsSuccessful = false, Message = "Your operation has failed, possibly due to invalid input. Please review it and try again.", Code = ErrorCodes.THIRD_PARTY_FAILURE, CorrelationId = query.CorrelationId };
            }

            return new() { IsSuccessful = true, Message = "Rule category has been updated.", CorrelationId = query.CorrelationId };
        }

        /// <summary>
        /// Gives every rule with no category a category named Category.Uncategorized of type
        /// UserDefined. The factory builds a new Category object on each call. A null callback
        /// means no RuleChange entries are written, and a failure is only logged, not returned to
        /// the caller.
        /// </summary>
        public async Task UpdateNullCategoryToUncategorized()
        {
            var query = from r in _dbcontext.IDSRules where r.Category == null select r;

            var timeTakenForDbUpdate = await query.ProcessGroupWithOverridenNavProps(async (r) => new IDSRule { Category = new Category { Name = Category.Uncategorized, Type = CategoryType.UserDefined } }, 5000, 0, null);

            if (timeTakenForDbUpdate == TimeSpan.MinValue)
            {
                _logger.LogError("Failed to update rule category", null);
            }
        }

        /// <summary>
        /// Returns audit entries grouped by ChangesCorrelationId, filtered, sorted by CreatedAt and
        /// paged. Only the SID filter runs in the database. The table is then loaded into memory,
        /// and the other filters are applied to whole groups.
        /// </summary>
        public async Task<ServiceResponse<IQueryable<GroupedRuleChangesOutputDto>>> GetRuleChanges(int? skip, int? take, GetRuleChangesFilter? filter, string? ruleChangesCorrelationId, bool descendingOrder, DateTime? createdAtFrom, DateTime? createdAtTo)
        {
            var response = new ServiceResponse<IQueryable<GroupedRuleChangesOutputDto>>() { CorrelationId = Guid.NewGuid() };
            IQueryable<RuleChange> ruleChanges = _dbcontext.RuleChanges;
            long sid;
            RuleChangeType? ruleChangeType = null;
            RuleChangedItem? ruleChangedItem = null;
            string createdBy = null;
            // filter is a nullable struct, so its fields are reached through .Value. A SID, change
            // type or changed item that fails to parse simply drops that filter, with no error.
            if (filter != null)
            {
                var getSIDAttempt = long.TryParse(filter.Value.SID, out sid);
                if (getSIDAttempt == true)
                    ruleChanges = ruleChanges.Where(rc => rc.SignatureId == sid);

                var getRuleChangeTypeAttempt = Enum.TryParse<RuleChangeType>(filter.Value.RuleChangeType, out var ruleChangeTypeAttempt);
                ruleChangeType = getRuleChangeTypeAttempt == true ? ruleChangeTypeAttempt : null;

                var getRuleChangedItemAttempt = Enum.TryParse<RuleChangedItem>(filter.Value.RuleChangedItem, out var ruleChangedItemAttempt);
                ruleChangedItem = getRuleChangedItemAttempt == true ? ruleChangedItemAttempt : null;
                createdBy = filter.Value.CreatedBy;
            }
            
            // Sorting by descending Id before grouping makes First() the newest entry of each
            // group. The group's CreatedBy and CreatedAt therefore come from its most recent
            // change.
            var groupedRuleChangesList = ruleChanges
                .OrderByDescending(rc => rc.Id) // Process the most recent rule changes first
                .ToList() // Load data into memory to perform grouping
                .GroupBy(rc => rc.ChangesCorrelationId,
                        (correlationId, changes) => new
                        {
                            ChangesCorrelationId = correlationId,
                            CreatedBy = changes.First().CreatedBy,
                            CreatedAt = changes.First().CreatedAt,
                            Changes = changes.ToList()
                        });

            // A group passes the type and item filters when at least one of its changes matches,
            // and the whole group is returned, including the changes that do not match.
            if (ruleChangeType != null)
                groupedRuleChangesList = groupedRuleChangesList.Where(rcg => rcg.Changes.Any(rc => rc.ChangeType == ruleChangeType));
            if (ruleChangedItem != null)
                groupedRuleChangesList = groupedRuleChangesList.Where(rcg => rcg.Changes.Any(rc => rc.ChangedItem == ruleChangedItem));
            if (createdBy != null)
                groupedRuleChangesList = groupedRuleChangesList.Where(rcg => rcg.CreatedBy == createdBy);
            if (createdAtFrom != null)
                groupedRuleChangesList = groupedRuleChangesList.Where(rcg => rcg.CreatedAt >= createdAtFrom);
            if (createdAtTo != null)
                groupedRuleChangesList = groupedRuleChangesList.Where(rcg => rcg.CreatedAt <= createdAtTo);
            
            // Requests with take above 200 throw instead of returning an error response. A null
            // take passes this check.
            if (take > 200)
            {
                throw new NotSupportedException("Pagination is limited to 50 items per page or less when filters are applied");
            }                    
            var idsrulecount = groupedRuleChangesList.Count();
            
            // globalIndexStart is count − 1 − skip, computed before paging. For example, with 10
            // groups, skip 5 and descending order, the page's group ids run 4, 3, 2 and so on.
            var globalIndexStart = (int)((idsrulecount - 1) - (skip ?? 0));
            
            groupedRuleChangesList = descendingOrder == true ? groupedRuleChangesList.OrderByDescending(rc => rc.CreatedAt) : groupedRuleChangesList.OrderBy(rc => rc.CreatedAt);
            groupedRuleChangesList = groupedRuleChangesList.SkipTake(skip, take);
            var result = groupedRuleChangesList
                .Select((grc, index) => new GroupedRuleChangesOutputDto
                {
                    // this calculates the sequential changes group id for the frontend
                    SequentialGroupId = descendingOrder ? globalIndexStart - index : globalIndexStart + index + 1,
                    ChangesCorrelationId = grc.ChangesCorrelationId,
                    CreatedBy = grc.CreatedBy,
                    CreatedAt = grc.CreatedAt,
                    IndividualRuleChanges = grc.Changes.Select(rc => new RuleChangeOutputDto
                    {
                        Id = rc.Id,
                        SignatureId = rc.SignatureId,
                        SignatureRev = rc.SignatureRev,
                        RuleChangeType = rc.ChangeType,
                        RuleChangedItem = rc.ChangedItem,
                        OldValue = rc.OldValue,
                        NewValue = rc.NewValue
                    }).ToList()
                })
                .AsQueryable();
            // The result is an in-memory list wrapped with AsQueryable, so later LINQ on it does
            // not reach the database.
            response.Data = result;
            return response;
        }


        /// <summary>
        /// Updates the status of one rule row by primary key. An audit entry is written only when
        /// the status actually changes. The row is still updated and saved when it does not, and in
        /// that case the message is empty. When the row is not found, the response has no Code.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateIDSRuleSignatureStatus(long id, SignatureStatus newStatus, string changedBy)
        {
            var response = new ServiceResponse<bool> { CorrelationId = Guid.NewGuid() };

            // Retrieve the IDSRule from the database
            var idsRule = await _dbcontext.IDSRules.FirstOrDefaultAsync(i => i.Id == id);

            if (idsRule == null)
            {
                response.IsSuccessful = false;
                response.Message = "IDS Rule not found.";
                return response;
            }

            var now = DateTime.UtcNow;

            // Update the status of the IDSRule
            var signatureStatus = idsRule.SignatureStatus;
            idsRule.SignatureStatus = newStatus;

            if (signatureStatus != newStatus)
            {
                // Create a RuleChange record for this change
                _dbcontext.RuleChanges.Add(new RuleChange
                {
                    SignatureId = idsRule.SignatureId,
                    ChangesCorrelationId = response.CorrelationId,
                    SignatureRev = idsRule.SignatureRev,
                    ChangeType = RuleChangeType.StatusChanged,
                    ChangedItem = RuleChangedItem.Status,
                    OldValue = signatureStatus.ToString(),
                    NewValue = newStatus.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = now
                });
            }

            _dbcontext.IDSRules.Update(idsRule);
            await _dbcontext.SaveChangesAsync();

            var responseMsg = signatureStatus.ToString() != newStatus.ToString() ? "Rule status has been updated." : "";
            response.IsSuccessful = true;
            response.Message = responseMsg;
            return response;
        }

        public async Task<ServiceResponse<bool>> RemoveRuleAttribute(long ruleId, RuleAttribute attr)
        {
            var response = new ServiceResponse<bool> { CorrelationId = Guid.NewGuid() };

            // Retrieve the IDSRule from the database
            var idsRule = await _dbcontext.IDSRules.Include(r => r.RuleAttributes).FirstOrDefaultAsync(i => i.Id == ruleId);

            if (idsRule == null)
            {
                response.IsSuccessful = false;
                response.Message = "IDS Rule not found.";
                return response;
            }

            var trackedAttr = idsRule.RuleAttributes?.FirstOrDefault(a => a.Id == attr.Id);
            // Only an attribute already loaded in this rule's collection, matched by Id, can be
            // removed. The attr argument contributes just its Id.
            var flag = trackedAttr != null && idsRule.RuleAttributes!.Remove(trackedAttr);
            // Marking the entry Deleted removes the row itself, regardless of how removal from the
            // collection alone would be handled.
            if (flag)
                _dbcontext.Entry(trackedAttr!).State = EntityState.Deleted;

            // SaveChangesAsync runs even when nothing was removed, and the response then reports
            // failure.
            await _dbcontext.SaveChangesAsync();

            response.IsSuccessful = flag;
            response.Message = flag == true ? "Attribute has been removed." : "Attribute wasn't removed, due to an error. Please check log file(s)";
            return response;
        }

        public async Task<ServiceResponse<RuleAttribute>> AddRuleAttribute(long ruleId, RuleAttribute attr)
        {
            var response = new ServiceResponse<RuleAttribute> { CorrelationId = Guid.NewGuid() };

            // Retrieve the IDSRule from the database
            var idsRule = await _dbcontext.IDSRules.Include(r => r.RuleAttributes).FirstOrDefaultAsync(i => i.Id == ruleId);

            if (idsRule == null)
            {
                response.IsSuccessful = false;
                response.Message = "IDS Rule not found.";
                return response;
            }
            // Names must be unique only among UserAdded attributes. This check does not look at
            // attr's own Type, and attributes of other types with the same name do not block the
            // add.
            var isAnotherAttrFoundWithSameName = idsRule.RuleAttributes.Any(a => a.Type == RuleAttributeType.UserAdded && a.Name == attr.Name);
            if (isAnotherAttrFoundWithSameName)
            {
                response.IsSuccessful = false;
                response.Message = "Attribute with such name already exists";
                return response;
            }
            idsRule.RuleAttributes.Add(attr);

            // Success means at least one row was written. The added attribute is not placed in
            // response.Data.
            var updatedRowsCount = await _dbcontext.SaveChangesAsync();
            response.IsSuccessful = updatedRowsCount > 0;
            response.Message = "Attribute added";
            return response;
        }

        /// <summary>
        /// Walks SignatureId values from 1 up to the fixed bound, writing progress to the console.
        /// For each SID with more than one stored row, it writes a RuleChange that holds the JSON
        /// of all those rows, then deletes them.
        /// </summary>
        public async Task<ServiceResponse<bool>> ReposeAsIDSRevision()
        {
            // SIDs that own a user-defined category are skipped by the loop.
            var userDefinedSIDs = await
                (from c in _dbcontext.Categories
                 where c.Type == CategoryType.UserDefined
                 select c.SignatureId).ToListAsync();

            for (int i = 1; i < 3026486; i++)
            {
                Console.WriteLine(i);
                if (userDefinedSIDs.Any(sid => sid == i)) continue;
                // rules stays a query. Count(), JsonSerializer.Serialize and RemoveRange each
                // enumerate it, so each step reads the rows separately.
                var rules = _dbcontext.IDSRules.Where(r => r.SignatureId == i);
                if (rules.Count() <= 1) continue;

                var change = new RuleChange { SignatureId = i, ChangeType = RuleChangeType.DeleteAllRulesWithSID, RuleType = RuleType.NonAppLayerStandard, ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted, CreatedBy = "System", OldValue = JsonSerializer.Serialize(rules), NewValue = null, CreatedAt = DateTime.UtcNow };
                _dbcontext.RuleChanges.Add(change);
                _dbcontext.IDSRules.RemoveRange(rules);
                // Changes are saved once per SID, so the work stops part-way if a save throws, and
                // every SID saved before that remains deleted.
                await _dbcontext.SaveChangesAsync();
                Console.WriteLine("reached the end of the changes insert logic");
            }

            return new ServiceResponse<bool> { IsSuccessful = true, Message = "SUCCESS!" };
        }

        /// <summary>
        /// Re-parses a rule's stored source with its category and deployment template, then prints
        /// it back in normalized form. If returnRuleString is true, the text is returned and
        /// nothing is saved. Otherwise the text replaces SourceCode and is saved, and Data stays
        /// empty.
        /// </summary>
        public async Task<ServiceResponse<string>> NormalizeSourceCode(long ruleId, bool returnRuleString)
        {
            var response = new ServiceResponse<string>() { CorrelationId = Guid.NewGuid() };

            var rule = await _dbcontext.IDSRules.Include(r => r.RuleAttributes).Include(r => r.Category).Include(r => r.DeploymentTemplate).FirstOrDefaultAsync(r => r.Id == ruleId);
            if (rule == null)
            {
                response.IsSuccessful = false;
                response.Message = "Rule is not found";
                response.Code = ErrorCodes.RESOURCE_NOT_FOUND;
                return response;
            }

            var revision = rule.SignatureRev;

            // A rule is latest when its revision equals the highest SignatureRev stored for its
            // SignatureId. A tie with another row of the same revision also counts as latest.
            var isLatest = (await _dbcontext.IDSRules.Where(r => r.SignatureId == rule.SignatureId).MaxAsync(r => r.SignatureRev) == revision ? true : false);

            // rule.Category must be loaded and non-null here, because its Id is read directly.
            var ruleCategory = await _categoryProviderService.GetCategory(rule.Category.Id, response.CorrelationId);

            var parserResponse = await _idsRuleParserService.ParseRule(
                signatureId: rule.SignatureId,
                revision: revision,
                source: rule.SourceCode,
                category: ruleCategory!,
                createdAt: rule.CreatedAt,
                createdBy: rule.CreatedBy,
                deploymentTemplate: rule.DeploymentTemplate,
                correlationId: response.CorrelationId);

            // When parsing fails, the parser's error texts are joined one per line into Data, and
            // the code is set to INVALID_INPUT_SUPPLIED.
            if (!(parserResponse.IsSuccessful))
            {
                response.IsSuccessful = false;
                response.Message = "Rule parsing failed";
                response.Data = string.Join(Environment.NewLine, parserResponse.ErrorMessages.Select(m => m.Value));
                response.Code = ErrorCodes.INVALID_INPUT_SUPPLIED;
                return response;
            }

            // The third item of the parse result does the printing. isLatest is passed both as-is
            // and negated as the last argument.
            var sr = await parserResponse.Data.Item3.NormalizeAndPrintAsync(_idsRuleParserService, rule.Category, revision, isLatest, rule.RuleAttributes, isLatest == false);

            if (returnRuleString)
            {
                response.IsSuccessful = true;
                response.Data = sr.ToString();
                response.Code = ErrorCodes.SUCCESS;
                return response;
            }

            rule.SourceCode = sr.ToString();

            await _dbcontext.SaveChangesAsync();

            response.IsSuccessful = true;
            response.Code = ErrorCodes.SUCCESS;
            return response;
        }

        /// <summary>
        /// Builds the UI lookup data. Each table is loaded only when its flag is set, read without
        /// change tracking, and mapped to DTOs. The success message is overwritten by each part
        /// that runs, so with both flags set it names only templates. With neither flag set, the
        /// output holds no lists.
        /// </summary>
        public async Task<ServiceResponse<IDSRuleUiDbTablesLoadingOutputDto>> LoadInitializationDataForUI(bool loadDataForCategories, bool loadDataForTemplates)
        {
            var response = new ServiceResponse<IDSRuleUiDbTablesLoadingOutputDto>()
            {
                IsSuccessful = true,
                Message = "Data retrieved successfully",
                CorrelationId = Guid.NewGuid()
            };
            var output = new IDSRuleUiDbTablesLoadingOutputDto();

            if (loadDataForCategories == true)
            {
                var categories = await _dbcontext.Categories.AsNoTracking().ToListAsync();
                // Each enum is exposed both as its name and as its integer value, so the UI can
                // show the label and send back the id.
                var categoryDtos = categories.Select(c => new CategoryOutputDto
                {
                    Id = c.Id,
                    Name = c.Name,
                    Description = c.Description,
                    SignatureStatusBehavior = c.SignatureStatusBehavior.ToString(),
                    SignatureStatusBehaviorId = (int)c.SignatureStatusBehavior,
                    DefaultSignatureStatus = c.DefaultSignatureStatus.ToString(),
                    DefaultSignatureStatusId = (int)c.DefaultSignatureStatus,
                    SignatureDbVersion = c.SignatureDbVersion.ToString(),
                    SignatureDbVersionId = (int)c.SignatureDbVersion,
                    SignatureType = c.SignatureType.ToString(),
                    SignatureTypeId = (int)c.SignatureType,
                    PacketProcessingModel = c.PacketProcessingModel.ToString(),
                    PacketProcessingModelId = (int)c.PacketProcessingModel,
                    SignatureId = c.SignatureId,
                    CategoryType = c.Type.ToString(),
                    CategoryTypeId = (int)c.Type
                }).ToList();
                output.Categories = categoryDtos;
                response.Message = "Categories data retrieved successfully";
            }

            if (loadDataForTemplates == true)
            {
                var templates = await _dbcontext.IdsRuleDeploymentTemplates.AsNoTracking().ToListAsync();
                var templateDtos = templates.Select(t => new IDSRuleDeploymentTemplateOutputDto
                {
                    Id = t.Id,
                    Name = t.Name,
                    ImplementationClassName = t.ImplementationClassName,
                    NonAppLayerDstMask = t.NonAppLayerDstMask,
                    NonAppLayerDstPort = t.NonAppLayerDstPort,
                    NonAppLayerFlowState = t.NonAppLayerFlowState,
                    NonAppLayerSrcMask = t.NonAppLayerSrcMask,
                    NonAppLayerSrcPort = t.NonAppLayerSrcPort,
                    SandboxMachineBehavior = t.SandboxMachineBehavior.ToString(),
                    SiemAdapter = t.SiemAdapter.ToString()
                }).ToList();
                output.Templates = templateDtos;
                response.Message = "Templates data retrieved successfully";
            }

            response.Data = output;
            return response;
        }
    }
}
