/*
 * Adds IDS rules to the database, either one at a time from user input or in batches from an
 * import, and records each addition with a rule source entry and a change-history entry.
 * AddNewIDSRuleAsync checks the category and deployment template and parses the source code. It
 * rejects a duplicate SID and revision or a second enabled revision, lets input values override
 * parsed ones, stages every entity and saves once. ImportIDSRulesAsync takes rules that are
 * already parsed and compares them against a single snapshot of stored revisions. New revisions of
 * a known SID inherit settings and attributes from the latest stored revision, which may have its
 * status changed, and the whole batch is saved once at the end. Both methods share the _dbcontext,
 * _logger and _dateTimeProvider members.
 */
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.Extensions.LoggerExtensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.IRepositories;
using BrameRix.Providers;
using BrameRix.Utilities.Cidr;
using BrameRix.Utilities.IRuleParser.RuleExceptions;
using BrameRix.Utilities.IRuleParser.RuleParser;
using BrameRix.Utilities.IRuleParser.RuleParser.RuleParsers;
using BrameRix.Utilities.ProtoValidator;
using BrameRix.Dtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;
using BrameRix.Services.HomeNetService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameRix.Services.IDSRuleService;

/// <summary>
/// This is the service that will serve the IDS Rules.
/// </summary>
public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Adds one rule and returns its DTO. Any failed check returns early with a status and nothing
    /// staged, and any exception is turned into a BackendError response instead of being thrown.
    /// </summary>
    public async Task<ServiceResponse<IDSRuleOutputDto?>> AddNewIDSRuleAsync(NewIDSRuleInputDto input, string changedBy)
    {
        try
        {
            _logger.LogDebug("Running AddNewIDSRuleAsync with input: {Input}.", input);

            Category? category = null;

            // A null category or an id of 0 or less skips the lookup, so the rule is stored with
            // no category. A positive id that matches no row returns NotFound.
            if (input.Category?.Id > 0)
            {
                category = await _dbcontext.Categories.FindAsync(input.Category.Id);

                if (category is null) {
                    _logger.LogWarning("Category with Id: {Id} not found", input.Category.Id);
                    return new ServiceResponse<IDSRuleOutputDto?>(
                        success: false, 
                        status: ResponseStatus.NotFound, 
                        description: $"Category with Id: {input.Category.Id} not found"
                    );
                }
            }

            IdsRuleDeploymentTemplate? deploymentTemplate = null;

            // Only Custom mode needs a template: a missing id gives BadRequest, and an id with no
            // row gives NotFound. Other modes ignore any template in the input.
            if(input.DeploymentMode == DeploymentMode.Custom)
            {
                if (input.DeploymentTemplate?.Id is null)
                {
                    _logger.LogDebug("DeploymentTemplate is required when DeploymentMode is Custom");
                    return new ServiceResponse<IDSRuleOutputDto?>(
                        success: false,
                        status: ResponseStatus.BadRequest,
                        description: "Please select a deployment template."
                    );
                }

                deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates.FindAsync(input.DeploymentTemplate.Id);

                if (deploymentTemplate is null)
                {
                    _logger.LogDebug("Deployment template with ID {TemplateId} was not found", input.DeploymentTemplate.Id);

                    return new ServiceResponse<IDSRuleOutputDto?>(
                        success: false,
                        status: ResponseStatus.NotFound,
                        description: $"Deployment template with ID {input.DeploymentTemplate.Id} was not found"
                    );
                }
            }

            // On success, Data holds the parsed rule as Item1 and its parsed attributes as Item2.
            // Later steps write onto that Item1 instance directly.
            var parsedRule = ParseIDSRule(input.SignatureSourceCode);

            if (!parsedRule.Success)
            {
                _logger.LogWarning("IDS Rule parsing error: {Desc}", parsedRule.Description);
                return new ServiceResponse<IDSRuleOutputDto?>(
                    success: false, 
                    status: ResponseStatus.ParseError, 
                    description: $"IDS Rule parsing error: {parsedRule.Description}"
                );
            }

            // Loads every stored revision of the parsed SID without tracking. The list serves both
            // the duplicate check below and the choice of change type further down.
            var rulesWithSameSID = await _dbcontext.IDSRules
                .AsNoTracking()
                .Where(r => r.SignatureId == parsedRule.Data!.Item1.SignatureId)
                .ToListAsync();

            // Example: with revisions 1 and 2 of a SID stored, adding revision 2 again is rejected
            // here with ParseError, while revision 3 goes on.
            if (rulesWithSameSID is not null && rulesWithSameSID.Exists(r => r.SignatureRev == parsedRule.Data!.Item1.SignatureRev))
            {
                _logger.LogWarning("IDS Rule With Same SID & Revision already Exist.");
                return new ServiceResponse<IDSRuleOutputDto?>(
                    success: false,
                    status: ResponseStatus.ParseError,
                    description: "IDS Rule With Same SID & Revision already Exist."
                );
            }

            /// Checking if other revision is enabled while the new rule you are creating is also enabled
            /// we should not allow that
            if (input.Status == SignatureStatus.Enabled)
            {
                // Passes 0 as the revision to exclude. A failed check returns BackendError. A
                // successful check with Data true returns BadRequest, and its description is
                // placed before the explanation.
                var otherRevEnabled = await IsRuleHavingOtherRevisionsEnabled(
                    revToExclude: 0,
                    ruleToVerify: parsedRule.Data!.Item1
                );

                if(otherRevEnabled.Success)
                {
                    if (otherRevEnabled.Data)
                    {
                        return new ServiceResponse<IDSRuleOutputDto?>(
                            success: false,
                            status: ResponseStatus.BadRequest,
                            description: $"{otherRevEnabled.Description}, you can not have two revisions of the same SID enabled at the same time."
                        );
                    }
                }
                else
                {
                    _logger.LogWarning("Error while verifying other rule revision status, description: {Desc}", otherRevEnabled.Description);
                    return new ServiceResponse<IDSRuleOutputDto?>(
                            success: false,
                            status: ResponseStatus.BackendError,
                            description: "Error while verifying other rule revision status."
                        );
                }
            }

          

            var rule = parsedRule.Data!.Item1;
            rule.Status = input.Status;
            rule.Category = category;
            // Input values win when present. Otherwise the value parsed from the source code is
            // kept.
            rule.SignatureAction = !string.IsNullOrWhiteSpace(input.SignatureAction) ? input.SignatureAction : parsedRule.Data!.Item1.SignatureAction;
            // Priority overrides only when positive. For example, an input priority of 0 or null
            // keeps the parsed priority.
            rule.SignaturePriority = ((input.SignaturePriority > 0) && (input.SignaturePriority is not null)) ? input.SignaturePriority : parsedRule.Data!.Item1.SignaturePriority;
            rule.SignatureTarget = !string.IsNullOrWhiteSpace(input.SignatureTarget) ? input.SignatureTarget : parsedRule.Data!.Item1.SignatureTarget;
            // Unlike the string fields, threshold overrides whenever it is not null, whatever its
            // value.
            rule.SignatureThreshold = input.SignatureThreshold is not null ? input.SignatureThreshold : parsedRule.Data!.Item1.SignatureThreshold;
            rule.DeploymentMode = input.DeploymentMode;
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                rule.DeploymentTemplateId = input.DeploymentTemplate!.Id;
                rule.DeploymentTemplate = deploymentTemplate;
            }
            else { 
                rule.DeploymentTemplateId = null;
                rule.DeploymentTemplate = null;
            }
            rule.CreatedAt = _dateTimeProvider.UtcNow;
            rule.UpdatedAt = _dateTimeProvider.UtcNow;

            // Attributes point at the rule through the IDSRule navigation, so the foreign key is
            // filled in when the single save below writes the rule.
            foreach (var item in parsedRule.Data.Item2)
            {
                _dbcontext.RuleAttributes.Add(new RuleAttribute
                {
                    Type = item.Type,
                    Name = item.Name,
                    Value = item.Value,
                    IDSRule = rule
                });
                _logger.LogTraceIfDebugBuild("added attribute with Name: {Name} ,Value: {Value}", item.Name, item.Value);
            }

            /// userinput parsed will also include any rule attributes values which user wants to 
            /// add extra, note that there can not be any rule attributes with UA type. it should
            /// have been stripped off of during beginning of the call
            _logger.LogDebug("adding user added attributes passed in input, parsed attributes should be already added by now");
            // Only UserAdded entries from the input are kept. Entries of any other type are
            // dropped, whatever their values.
            if (input.RuleAttributes is not null)
            {
                foreach (var attribute in input.RuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded))
                {
                    await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute
                    {
                        Type = RuleAttributeType.UserAdded,
                        Name = attribute.Name,
                        Value = attribute.Value,
                        IDSRule = rule
                    });
                }
            }

            // One timestamp is shared by the source entry and the change record.
            var currentTime = _dateTimeProvider.UtcNow;

            await _dbcontext.RuleSources.AddAsync(
                entity: new RuleSource
                {
                    IDSRule = rule,
                    Name = input.SourceName,
                    CreatedAt = currentTime,
                    UpdatedAt = currentTime
                }
            );

            await _dbcontext.IDSRules.AddAsync(rule);

            RuleChangeType ruleChangeType;

            // The change type compares the new revision with the highest stored one. For example,
            // with revisions 2 and 4 stored, revision 5 gives NewRuleRevisionAdded and revision 3
            // gives OldRuleRevisionAdded. With nothing stored for the SID it gives NewRuleAdded.
            if (rulesWithSameSID is null || rulesWithSameSID.Count == 0)
            {
                ruleChangeType = RuleChangeType.NewRuleAdded;
            }
            else
            {
                var latestRevisionOfSameSID = rulesWithSameSID.OrderByDescending(r => r.SignatureRev).First();
                if (rule.SignatureRev > latestRevisionOfSameSID.SignatureRev)
                {
                    ruleChangeType = RuleChangeType.NewRuleRevisionAdded;
                } else
                {
                    ruleChangeType = RuleChangeType.OldRuleRevisionAdded;
                }
            }

            // Each change record gets its own version 7 UUID as the correlation id. OldValue is
            // null because the whole source is new.
            await _dbcontext.RuleChanges.AddAsync(
                entity: new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                    SignatureRev = rule.SignatureRev,
                    ChangeType = ruleChangeType,
                    ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                    OldValue = null,
                    NewValue = rule.SignatureSourceCode,
                    CreatedBy = changedBy,
                    CreatedAt = currentTime,
                }
            );

            _logger.LogDebug("saving changes to database");
            // Rule, attributes, source and change record are written in this one call, so a
            // failing check earlier leaves nothing behind.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting AddNewIDSRuleAsync successfully");
            return new ServiceResponse<IDSRuleOutputDto?>(
                success: true,
                status: ResponseStatus.Ok,
                data: rule.ToDto()
            );
        }
        catch (Exception ex)
        {
            // Only the message is logged at error level, while the full exception text goes to
            // debug. Callers receive a fixed description rather than the exception.
            _logger.LogError("Error in AddNewIDSRuleAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<IDSRuleOutputDto?>(
                success: false,
                status: ResponseStatus.BackendError,
                description: "Unexpected error encountered while adding new IDS Rule."
            );
        }
    }

    /// <summary>
    /// Imports a batch and returns one entry per input rule, giving the rule, its outcome status
    /// and a message. The overall response is successful even when some entries were skipped. When
    /// deploymentMode is Custom, deploymentTemplate must be non-null, because it is dereferenced
    /// without a check. Exceptions are not caught here.
    /// </summary>
    public async Task<ServiceResponse<ICollection<(IDSRule ruleEntry, ResponseStatus status, string message)>?>> ImportIDSRulesAsync(
        ICollection<(IDSRule signature, ICollection<RuleAttribute> ruleAttribute)> rulesBatch,
        string idsRuleSourceName,
        string statusForNewRule,
        DeploymentMode deploymentMode,
        IdsRuleDeploymentTemplate? deploymentTemplate,
        string statusForNewRuleRev,
        string statusForCurrentRuleRev,
        bool importOldRuleRev,
        string changedBy
    )
    {
        _logger.LogDebug("Running ImportIDSRulesAsync");
        var result = new List<(IDSRule ruleEntry, ResponseStatus status, string message)>();
        // One query loads all stored rules whose SID appears anywhere in the batch. This snapshot
        // is taken once, before the loop, so rules added earlier in the same batch are not in it.
        var rulesAlreadyInDatabaseWithSameSID = await _dbcontext.IDSRules.AsNoTracking()
            .Where(r => rulesBatch.Select(r => r.signature.SignatureId).Contains(r.SignatureId))
            .ToListAsync();

        // loop over the rules in the batch and process them one by one
        foreach (var (rule, ruleAttributes) in rulesBatch)
        {
            _logger.LogDebug("processing rule with SID: {Sid}, Rev: {Rev}", rule.SignatureId, rule.SignatureRev);

            // A stored row with the same SID and revision marks the entry ParseError and moves on
            // to the next rule.
            if (rulesAlreadyInDatabaseWithSameSID is not null && rulesAlreadyInDatabaseWithSameSID.Exists(r => r.SignatureId == rule.SignatureId && r.SignatureRev == rule.SignatureRev))
            {
                _logger.LogWarning("IDS Rule With Same SID & Revision ALREADY exist for the rule with SID {Sid} Rev {Rev}", rule.SignatureId, rule.SignatureRev);
                result.Add((
                    ruleEntry: rule,
                    status: ResponseStatus.ParseError,
                    message: "rule with same SID & REV already exists."
                ));
                continue;
            }

            // When importOldRuleRev is false, any revision above 1 is skipped. For example,
            // revision 3 is recorded as skipped, whether or not its SID is stored.
            if ((rule.SignatureRev > 1) && !importOldRuleRev)
            {
                _logger.LogDebug("skipping rule with revision more than 1 because till this point its determined that the imported rule is old revision.");
                result.Add((
                    ruleEntry: rule,
                    status: ResponseStatus.ParseError,
                    message: "skipped because its revision > 1."
                ));
                continue;
            }

            // Queries the database rather than the snapshot to learn whether another revision of
            // this SID is stored.
            bool ruleRevNotUnique = await _dbcontext.IDSRules.AsNoTracking()
                .Where(r => r.SignatureId == rule.SignatureId)
                .Where(r => r.SignatureRev != rule.SignatureRev)
                .AnyAsync();

            if (ruleRevNotUnique)
            {
                _logger.LogDebug("rule is not the first revision of the SID. marking rule as newest revision.");
                // Any value other than "Enabled", including "KeepCurrentStatus", first maps to
                // Review. The keep case is then overridden from the latest stored revision.
                rule.Status = statusForNewRuleRev == "Enabled" ? SignatureStatus.Enabled : SignatureStatus.Review;

                _logger.LogDebug("resetting attributes until this point, this will remove attributes that were parsed from the signature, later this will be corrected");
                // Clears the caller's attribute collection for this rule. The attributes parsed
                // from the signature are thrown away and replaced by copies from the stored
                // revision.
                ruleAttributes.Clear();

                // get latest signature with same SID and with Enabled Status
                var rulesWithSameSID = await _dbcontext.IDSRules
                        .Where(r => r.SignatureId == rule.SignatureId &&
                            r.SignatureRev != rule.SignatureRev
                        )
                        .Include(r => r.Category)
                        .Include(r => r.RuleAttributes)
                        .ToListAsync();

                // Guards against the earlier check and this load disagreeing. The entry is then
                // recorded as BackendError and nothing is staged for it.
                if (rulesWithSameSID is null || rulesWithSameSID.Count < 1)
                {
                    _logger.LogError("cannot find SID with same id in database");
                    result.Add((
                        ruleEntry: rule,
                        status: ResponseStatus.BackendError,
                        message: "cannot find SID with same id in database."
                    ));
                    continue;
                }

                _logger.LogDebug("finding latest revision with any revision status");
                // If there are multiple revisions and neither revision is marked as enabled, it will return the first item from the database
                var oldRule = rulesWithSameSID.OrderByDescending(r => r.SignatureRev).First();
                
                _logger.LogDebug("found latest revision, rev: {Rev}", oldRule.SignatureRev);
                if (statusForNewRuleRev == "KeepCurrentStatus")
                    rule.Status = oldRule.Status;

                // The stored revision's status changes when old revisions are not being imported,
                // or when the incoming revision is newer. For example, importing revision 2 over a
                // stored revision 5 with importOldRuleRev true leaves revision 5 unchanged.
                if (!importOldRuleRev || oldRule.SignatureRev < rule.SignatureRev)
                {
                    _logger.LogDebug("setting old rev to statusForCurrentRuleRev, since currently imported rule revision is more than the old one and user expects only latest rule revision to be enabled thus importOldRule is not passed");

                    // Values other than "Enabled" map to Expired here, not to Review.
                    oldRule.Status = statusForCurrentRuleRev == "Enabled" ? SignatureStatus.Enabled : SignatureStatus.Expired;
                }

                // The new revision takes action, priority, raw tag data, target, threshold and
                // category from the latest stored revision, replacing whatever the parsed rule
                // carried.
                rule.SignatureAction = oldRule.SignatureAction;
                rule.SignaturePriority = oldRule.SignaturePriority;
                rule.SignatureRawTagData = oldRule.SignatureRawTagData;
                rule.SignatureTarget = oldRule.SignatureTarget;
                rule.SignatureThreshold = oldRule.SignatureThreshold;
                rule.Category = oldRule.Category;
                _logger.LogDebug("copied data from old rule into new rule which is going to be added");

                var rsPreviousCount = ruleAttributes.Count;

                _logger.LogDebug("copying attributes from old rule to the new rule");
                // Copies are new entities linked to the incoming rule. A name already in the list
                // is skipped, so among stored attributes sharing a name only the first is copied.
                foreach (var attribute in oldRule.RuleAttributes)
                {
                    if (!ruleAttributes.Any(ra => ra.Name == attribute.Name))
                    {
                        ruleAttributes.Add(new RuleAttribute
                        {
                            Type = attribute.Type,
                            Name = attribute.Name,
                            Value = attribute.Value,
                            GroupId = attribute.GroupId,
                            GroupOperator = attribute.GroupOperator,
                            LogicalOperator = attribute.LogicalOperator,
                            Order = attribute.Order,
                            IDSRule = rule
                        });
                    }
                }

                _logger.LogDebug("copied {Count} attributes from old rule to new rule", ruleAttributes.Count - rsPreviousCount);
            }
            else
            {
                _logger.LogDebug("signature is first revision of the SID. setting status to statusForNewRule.");
                rule.Status = statusForNewRule == "Enabled" ? SignatureStatus.Enabled : SignatureStatus.Review;
            }

            // Every rule in the batch gets the same deployment mode and template.
            rule.DeploymentMode = deploymentMode;
            if(deploymentMode == DeploymentMode.Custom)
            {
                rule.DeploymentTemplateId = deploymentTemplate!.Id;
                rule.DeploymentTemplate = deploymentTemplate;
            } else
            {
                rule.DeploymentTemplateId = null;
                rule.DeploymentTemplate = null;
            }

            var currentTime = _dateTimeProvider.UtcNow;
            rule.CreatedAt = currentTime;
            rule.UpdatedAt = currentTime;
            
            _dbcontext.IDSRules.Add(rule);

            // If any rule attribute succesfully got added to database, means the ids rule got
            // added without any problem
            foreach (var attr in ruleAttributes)
            {
                // Each attribute is stamped with the rule's SignatureOrder before it is staged.
                attr.IDSRuleOrder = rule.SignatureOrder;
                _dbcontext.RuleAttributes.Add(attr);
            }

            
            await _dbcontext.RuleSources.AddAsync(
                entity: new RuleSource
                {
                    IDSRule = rule,
                    Name = idsRuleSourceName,
                    CreatedAt = currentTime,
                    UpdatedAt = currentTime
                }
            );

            RuleChangeType ruleChangeType;
            // The change type is worked out from the pre-loop snapshot, so a SID first seen
            // earlier in this batch still counts as NewRuleAdded.
            if (rulesAlreadyInDatabaseWithSameSID is null || !rulesAlreadyInDatabaseWithSameSID.Exists(r => r.SignatureId == rule.SignatureId))
            {
                ruleChangeType = RuleChangeType.NewRuleAdded;
            }
            else
            {
                var latestRevisionOfSameSID = rulesAlreadyInDatabaseWithSameSID.Where(r => r.SignatureId == rule.SignatureId).OrderByDescending(r => r.SignatureRev).First();
                if (rule.SignatureRev > latestRevisionOfSameSID.SignatureRev)
                {
                    ruleChangeType = RuleChangeType.NewRuleRevisionAdded;
                }
                else
                {
                    ruleChangeType = RuleChangeType.OldRuleRevisionAdded;
                }
            }

            await _dbcontext.RuleChanges.AddAsync(
                entity: new RuleChange
                {
                    SignatureId = rule.SignatureId,
                    ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                    SignatureRev = rule.SignatureRev,
                    ChangeType = ruleChangeType,
                    ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                    OldValue = null,
                    NewValue = rule.SignatureSourceCode,
                    CreatedBy = changedBy,
                    CreatedAt = currentTime,
                }
            );

            _logger.LogDebug("rule with SID: {Sid}, Rev: {Rev} processed", rule.SignatureId, rule.SignatureRev);
            result.Add((
                    ruleEntry: rule,
                    status: ResponseStatus.Ok,
                    message: "Rule Added Successfully."
                ));
        };

        _logger.LogDebug("saving changes to database");
        // Nothing from the batch reaches the database until this call. Entries recorded as skipped
        // or as errors were never staged.
        await _dbcontext.SaveChangesAsync();
        return new ServiceResponse<ICollection<(IDSRule ruleEntry, ResponseStatus status, string message)>?>(
            success: true,
            ResponseStatus.Ok,
            $"import rule job finished",
            result
        );
    }
}
