/*
 * Updates one stored IDS rule from user input and records an audit trail of what changed. The rule
 * is loaded together with its related data, and the referenced category and deployment template
 * are checked. The signature source is parsed, and the method rejects a duplicate SID and
 * revision, or a second enabled revision of the same SID. It then copies values onto the tracked
 * entity field by field, adding RuleChange records that share one correlation id and timestamp.
 * Finally it replaces the rule's attributes and writes everything with a single SaveChangesAsync
 * call.
 */
using System.Collections.ObjectModel;
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Returns Ok with true on success. It returns NotFound, BadRequest or ParseError with a
    /// message when validation fails, and BackendError when the revision check or the database work
    /// fails. Every early return comes before SaveChangesAsync, so a rejected update persists
    /// nothing.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, IDSRuleInputDto input, string changedBy)
    {
        _logger.LogDebug("Running UpdateIDSRuleAsync with ruleId: {Id} ,input: {Input}", ruleId, input);

        try
        {
            // Category and RuleAttributes must be loaded here. The category comparison and the
            // attribute snapshot, removal and re-adding further down work on these loaded values.
            var rule = await _dbcontext.IDSRules
                .Include(r => r.Category)
                .Include(r => r.RuleAttributes)
                .Include(r => r.RuleSources)
                .Include(r => r.DeploymentTemplate)
                .FirstOrDefaultAsync(r => r.Id == ruleId);

            if (rule == null)
            {
                _logger.LogDebug("Rule with Id: {Id} not found", ruleId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Rule with Id: {ruleId} not found");
            }

            // When the input has no category or no category Id, category stays null. The
            // comparison further down then clears the rule's existing category and logs that as a
            // change.
            Category? category = null;
            if (input.Category?.Id != null)
            {
                category = await _dbcontext.Categories.FindAsync(input.Category.Id);
                if (category == null)
                {
                    _logger.LogDebug("Category with Id: {Id} not found", input.Category.Id);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Category with Id: {input.Category.Id} not found");
                }
            }

            IdsRuleDeploymentTemplate? deploymentTemplate = null;
            // A template is required only in Custom mode. In every other mode deploymentTemplate
            // stays null, and any template already on the rule is removed further down.
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                if (input.DeploymentTemplate?.Id == null)
                {
                    _logger.LogDebug("DeploymentTemplate is required when DeploymentMode is Custom");
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Please select a deployment template.");
                }

                deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates.FindAsync(input.DeploymentTemplate.Id);
                if (deploymentTemplate == null)
                {
                    _logger.LogDebug("Deployment template with ID {TemplateId} was not found", input.DeploymentTemplate.Id);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Deployment template with ID {input.DeploymentTemplate.Id} was not found");
                }
            }

            var parsedRule = ParseIDSRule(input.SignatureSourceCode, false);
            if (!parsedRule.Success)
            {
                _logger.LogDebug("IDS Rule parsing error: {Msg}", parsedRule.Description);
                return new ServiceResponse<bool>(false, ResponseStatus.ParseError, $"IDS Rule parsing error: {parsedRule.Description}");
            }

            // The current rule is excluded, so saving a rule with its own unchanged SID and
            // revision passes. Example: rule 5 has SID 1000 rev 2 and rule 7 has SID 1000 rev 3;
            // editing rule 5 to rev 3 is rejected here.
            var existingRule = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.Id != ruleId).Where(r => r.SignatureId == parsedRule.Data!.Item1.SignatureId).Where(r => r.SignatureRev == parsedRule.Data!.Item1.SignatureRev).FirstOrDefaultAsync();

            if (existingRule != null)
            {
                _logger.LogDebug("IDS Rule With Same SID & Revision already Exist.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "IDS Rule With Same SID & Revision already Exist.");
            }

            // check sid & rev, if input status is set to enabled.
            if (input.Status == SignatureStatus.Enabled)
            {
                // This check runs only when the update enables the rule. A failed check returns
                // BackendError. A positive result returns BadRequest, with the helper's
                // description placed before the fixed message.
                var OtherIdsRuleRevisionStatus = await IsRuleHavingOtherRevisionsEnabled(ruleId, parsedRule.Data!.Item1);
                if(OtherIdsRuleRevisionStatus.Success)
                {
                    if(OtherIdsRuleRevisionStatus.Data)
                    {
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"{OtherIdsRuleRevisionStatus.Description}, you can not have two revisions of the same SID enabled at the same time." );
                    }
                }
                else
                {
                    _logger.LogDebug("Error while verifying other rule revision status, description: {Desc}", OtherIdsRuleRevisionStatus.Description);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Error while verifying other rule revision status.");
                }
            }

            _logger.LogDebug("updating the rule fields...");
            // One correlation id is shared by every change record written in this update, so one
            // edit's records can be grouped together.
            var changesCorrelationId = UuidExtensions.Uuid7.Guid();
            // This single timestamp is used as CreatedAt on every change record. UpdatedAt near
            // the end reads the clock again.
            var utcDateNow = _dateTimeProvider.UtcNow;

            // track changes
            var ruleChanges = new List<RuleChange>();

            // Order matters for the audit records. Each record copies SignatureId and SignatureRev
            // from the rule at the moment it is built. SID and revision are overwritten only
            // further down, so the source-code and action records carry the old SID and revision,
            // while the later records carry the new ones.
            if (rule.SignatureSourceCode != parsedRule.Data!.Item1.SignatureSourceCode)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.SourceCode,
                    OldValue = rule.SignatureSourceCode,
                    NewValue = parsedRule.Data.Item1.SignatureSourceCode,
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow
                });
                rule.SignatureSourceCode = parsedRule.Data.Item1.SignatureSourceCode;
                _dbcontext.Entry(rule).Property(x => x.SignatureSourceCode).IsModified = true;
            }

            // A non-blank input action overrides the parsed action. Example: input "" with parsed
            // "alert" gives "alert"; input "drop" gives "drop" whatever the source says.
            var signatureAction = !string.IsNullOrWhiteSpace(input.SignatureAction) ? input.SignatureAction : parsedRule.Data.Item1.SignatureAction;
            if (rule.SignatureAction != signatureAction)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.ActionOverrideSettings,
                    OldValue = rule.SignatureAction,
                    NewValue = signatureAction,
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.SignatureAction = signatureAction;
                _dbcontext.Entry(rule).Property(x => x.SignatureAction).IsModified = true;
            }

            // Message, SID, revision and classtype are taken straight from the parsed source
            // without change records. Source-code changes are already logged by the earlier
            // record.
            if (rule.SignatureMessage != parsedRule.Data.Item1.SignatureMessage)
            {
                rule.SignatureMessage = parsedRule.Data.Item1.SignatureMessage;
                _dbcontext.Entry(rule).Property(x => x.SignatureMessage).IsModified = true;
            }

            if (rule.SignatureId != parsedRule.Data.Item1.SignatureId)
            {
                rule.SignatureId = parsedRule.Data.Item1.SignatureId;
                _dbcontext.Entry(rule).Property(x => x.SignatureId).IsModified = true;
            }

            if (rule.SignatureRev != parsedRule.Data.Item1.SignatureRev)
            {
                rule.SignatureRev = parsedRule.Data.Item1.SignatureRev;
                _dbcontext.Entry(rule).Property(x => x.SignatureRev).IsModified = true;
            }

            if (rule.SignatureClasstype != parsedRule.Data.Item1.SignatureClasstype)
            {
                rule.SignatureClasstype = parsedRule.Data.Item1.SignatureClasstype;
                _dbcontext.Entry(rule).Property(x => x.SignatureClasstype).IsModified = true;
            }

            // A priority override counts only when it is above zero. Example: input 0 with parsed
            // priority 3 gives 3; input 1 gives 1.
            var signaturePriority = input.SignaturePriority > 0 ? input.SignaturePriority : parsedRule.Data.Item1.SignaturePriority;

            if (rule.SignaturePriority != signaturePriority)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.PriorityOverrideSettings,
                    OldValue = rule.SignaturePriority.ToString(),
                    NewValue = signaturePriority.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.SignaturePriority = signaturePriority;
                _dbcontext.Entry(rule).Property(x => x.SignaturePriority).IsModified = true;
            }

            var signatureTarget = !string.IsNullOrWhiteSpace(input.SignatureTarget) ? input.SignatureTarget : parsedRule.Data.Item1.SignatureTarget;
            if (rule.SignatureTarget != signatureTarget)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.TargetOverrideSettings,
                    OldValue = rule.SignatureTarget,
                    NewValue = signatureTarget,
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.SignatureTarget = signatureTarget;
                _dbcontext.Entry(rule).Property(x => x.SignatureTarget).IsModified = true;
            }

            // A non-null input threshold overrides the parsed one. The values are compared by
            // their ToString text, so two distinct objects with the same text count as equal, and
            // null against null counts as unchanged.
            var signatureThreshold = input.SignatureThreshold != null ? input.SignatureThreshold : parsedRule.Data.Item1.SignatureThreshold;

            if (rule.SignatureThreshold?.ToString() != signatureThreshold?.ToString())
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.ThresholdOverrideSettings,
                    OldValue = rule.SignatureThreshold?.ToString(),
                    NewValue = signatureThreshold?.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.SignatureThreshold = signatureThreshold;
                _dbcontext.Entry(rule).Property(x => x.SignatureThreshold).IsModified = true;
            }
            // Status has no parsed fallback; the input value is always applied.
            if (rule.Status != input.Status)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Status,
                    OldValue = Utils.GetSignatureStatusAsString(rule.Status),
                    NewValue = Utils.GetSignatureStatusAsString(input.Status),
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.Status = input.Status;
                _dbcontext.Entry(rule).Property(x => x.Status).IsModified = true;
            }
            // This is a reference comparison. FindAsync returns the instance the context already
            // tracks through the Include, so picking the same category yields the same object and
            // no change is recorded.
            if (rule.Category != category)
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Category,
                    OldValue = rule.Category?.Name,
                    NewValue = category?.Name,
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
                rule.Category = category;
                _dbcontext.Entry(rule).Reference(x => x.Category).IsModified = true;
            }
            // A change is recorded when the mode differs, or when the mode stays Custom but the
            // template Id differs. The old settings text is captured before the rule is mutated.
            if (rule.DeploymentMode != input.DeploymentMode || (input.DeploymentMode == DeploymentMode.Custom && rule.DeploymentTemplateId != input.DeploymentTemplate?.Id) )
            {
                var oldDeployementSettings = GetDeploymentSettingsAsString(rule);

                rule.DeploymentMode = input.DeploymentMode;
                _dbcontext.Entry(rule).Property(x => x.DeploymentMode).IsModified = true;
                if (input.DeploymentMode == DeploymentMode.Custom)
                {
                    // The null-forgiving operator holds because Custom mode already returned
                    // BadRequest when no template Id was given.
                    rule.DeploymentTemplateId = input.DeploymentTemplate!.Id;
                    rule.DeploymentTemplate = deploymentTemplate;
                }
                else
                {
                    rule.DeploymentTemplateId = null;
                    rule.DeploymentTemplate = null;
                }
                _dbcontext.Entry(rule).Property(x => x.DeploymentTemplateId).IsModified = true;
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.DeploymentSettings,
                    OldValue = oldDeployementSettings,
                    NewValue = GetDeploymentSettingsAsString(input.DeploymentMode, deploymentTemplate),
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
            }

            _logger.LogDebug("setting the rule attributes");

            // The final attribute list starts from the attributes produced by parsing. User-added
            // input attributes are merged in by name: a name already present only updates its
            // value. Example: two input UserAdded "owner" entries with "a" then "b" end up as one
            // attribute with value "b".
            var finalRuleAttributes = new Collection<RuleAttribute>();
            foreach (var ra in parsedRule.Data.Item2)
                finalRuleAttributes.Add(ra);

            // ToList takes a snapshot of the stored attributes before they are removed further
            // down, so the before/after comparison sees the stored state.
            var existingUserAddedAttributes = rule.RuleAttributes.ToList();

            foreach (var inputAttr in input.RuleAttributes
                .Where(attr => attr.Type == RuleAttributeType.UserAdded))
            {
                var existed = finalRuleAttributes
                    .FirstOrDefault(x => x.Type == RuleAttributeType.UserAdded && x.Name == inputAttr.Name);
                if (existed != null)
                {
                    existed.Value = inputAttr.Value;
                }
                else
                {
                    finalRuleAttributes.Add(inputAttr);
                }
            }

            // User-added attributes as lists
            var before = existingUserAddedAttributes.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();
            var after = finalRuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();

            // Only user-added attributes feed the Tags change record. Differences in attributes
            // that come from parsing are not logged here.
            if (!Utils.RuleAttributeListsEqual(before, after))
            {
                ruleChanges.Add(new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = rule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Tags,
                    OldValue = Utils.GetRuleAttributesAsString(before),
                    NewValue = Utils.GetRuleAttributesAsString(after),
                    CreatedBy = changedBy,
                    CreatedAt = utcDateNow,
                });
            }

            _logger.LogDebug("first we remove all the attributes of this rule");
            // Attributes are replaced wholesale: every stored one is deleted and the final list is
            // inserted. This happens even when nothing differs, so attribute rows are re-created
            // on every update.
            foreach (var ra in rule.RuleAttributes)
            {
                _dbcontext.Remove(ra);
            }

            _logger.LogDebug("then we add the attributes in the final list");
            // saving to the database
            foreach (var ruleAttribute in finalRuleAttributes)
            {
                // Setting the navigation property ties each new attribute to this rule when it is
                // saved.
                ruleAttribute.IDSRule = rule;
                await _dbcontext.RuleAttributes.AddAsync(ruleAttribute);
            }

            if (ruleChanges.Count > 0)
            {
                _logger.LogDebug("adding rule {Count} changes...", ruleChanges.Count);
                await _dbcontext.RuleChanges.AddRangeAsync(ruleChanges);
            }
            else
            {
                _logger.LogDebug("No Rule changes recorded.");
            }

            // UpdatedAt is set on every successful update, even when no change records were
            // produced.
            rule.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(rule).Property(x => x.UpdatedAt).IsModified = true;

            _logger.LogDebug("save all changes to database");
            // save all changes
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting UpdateIDSRuleAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Any exception becomes a generic BackendError for the caller. The full exception goes
            // only to the log.
            _logger.LogError(ex, "Error in UpdateIDSRuleAsync: {Msg}", ex.Message);
            _logger.LogDebug("{Exception}", ex);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating IDS Rule.");
        }
    }
}
