/*
 * Adds a detection rule from its source text, and changes the action of many rules at once, both
 * through the shared database context. Adding runs its checks in order: the chosen category, the
 * template for custom mode, the parsed source, clashes with stored revisions of the same SID and,
 * when enabling, other enabled revisions. Any failed check returns an error response before
 * anything is staged. The rule, its attributes, its source name and a change record are then
 * staged together and written by one SaveChangesAsync call. The bulk change picks rules either
 * from a given rule list or through a category.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using Amazon.NetworkFirewall.Model;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog.Events;
using System;
using System.Net.Http.Headers;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.Metadata;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Linq;
using Cronos;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;
using Microsoft.Extensions.Caching.Memory;
using CsvHelper;
using Newtonsoft.Json.Linq;
using MySqlConnector;
using ICSharpCode.SharpZipLib.Zip;


namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Returns the stored rule as a DTO on success. Every failure, including a thrown exception,
    /// comes back as an unsuccessful response with a status code rather than as an exception.
    /// </summary>
    async public Task<ServiceResponse<IDSRuleOutputDto>> AddNewIDSRuleAsync(NewIDSRuleInputDto input, string changedBy)
    {
        try
        {
            _logger.LogDebug("Running AddNewIDSRuleAsync with input: {Input}.", input);
            Category? category = null;
            // Without a category Id the rule is stored with no category. An Id that matches no row
            // stops the add with NotFound.
            if (input.Category?.Id != null)
            {
                category = await _dbcontext.Categories.FindAsync(input.Category.Id);
                if (category is null)
                {
                    _logger.LogWarning("Category with Id: {Id} not found", input.Category.Id);
                    return new(success: false, statusCode: ResponseStatus.NotFound, errorSummary: $"Category with Id: {input.Category.Id} not found");
                }
            }

            IdsRuleDeploymentTemplate? template = null;
            // Only Custom mode needs a template. In any other mode a template in the input is not
            // looked up, and it is cleared further down.
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                if (input.DeploymentTemplate?.Id is null)
                {
                    _logger.LogDebug("DeploymentTemplate is required when DeploymentMode is Custom");
                    return new(success: false, statusCode: ResponseStatus.BadRequest, errorSummary: "Please select a deployment template.");
                }

                template = await _dbcontext.IdsRuleDeploymentTemplates.FindAsync(input.DeploymentTemplate.Id);
                if (template is null)
                {
                    _logger.LogDebug("Deployment template with ID {TemplateId} was not found", input.DeploymentTemplate.Id);
                    return new(success: false, statusCode: ResponseStatus.NotFound, errorSummary: $"Deployment template with ID {input.DeploymentTemplate.Id} was not found");
                }
            }

            // The Data of the parse result is a pair: Item1 is the rule entity built from the
            // source, and Item2 holds its parsed attributes.
            var parsedRule = ParseIDSRule(input.SignatureSourceCode);
            if (!parsedRule.Success)
            {
                _logger.LogWarning("IDS Rule parsing error: {Desc}", parsedRule.ErrorSummary);
                return new(success: false, statusCode: ResponseStatus.ParseError, errorSummary: "IDS Rule parsing error: " + parsedRule.ErrorSummary);
            }

            // Despite its name, this list holds every stored revision of the parsed SID. It is
            // read without tracking and is used both for the duplicate check and to choose the
            // change type below.
            var rulesWithSameSidAndRevision = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.SignatureId == parsedRule!.Data!.Item1.SignatureId).ToListAsync();
            if (rulesWithSameSidAndRevision is not null)
            {
                if (rulesWithSameSidAndRevision.Exists(r => r.SignatureRev == parsedRule.Data.Item1.SignatureRev))
                {
                    _logger.LogWarning("IDS Rule With Same SID & Revision already Exist.");
                    return new(success: false, statusCode: ResponseStatus.ParseError, errorSummary: "IDS Rule With Same SID & Revision already Exist.");
                }
            }

            // Only an enabled rule is checked, so a disabled revision can be added next to an
            // enabled one. A check that itself fails is reported as a backend error, not as a
            // clash.
            if (input.Status == SignatureStatus.Enabled)
            {
                var result = await IsRuleHavingOtherRevisionsEnabled(0, parsedRule.Data.Item1);
                if (result.Success)
                {
                    if (result.Data == true)
                    {
                        return new(success: false, statusCode: ResponseStatus.BadRequest, errorSummary: $"{result.ErrorSummary}, you can not have two revisions of the same SID enabled at the same time.");
                    }
                }
                else
                {
                    _logger.LogWarning("Error while verifying other rule revision status, errorSummary: {Desc}", result.ErrorSummary);
                    return new(success: false, statusCode: ResponseStatus.BackendError, errorSummary: "Error while verifying other rule revision status.");
                }
            }

            var newRule = parsedRule.Data.Item1;
            newRule.Status = input.Status;
            newRule.Category = category;
            newRule.SignatureActionOverride = OverrideOrNull(input.SignatureAction, newRule.SignatureAction);
            newRule.SignaturePriorityOverride = OverrideOrNull(input.SignaturePriority, newRule.SignaturePriority);
            newRule.SignatureTargetOverride = OverrideOrNull(input.SignatureTarget, newRule.SignatureTarget);
            newRule.SignatureThresholdOverride = OverrideOrNull(input.SignatureThreshold, newRule.SignatureThreshold);
            newRule.DeploymentMode = input.DeploymentMode;
            // Only Custom mode keeps a template; every other mode clears both the Id and the
            // navigation.
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                newRule.DeploymentTemplateId = input.DeploymentTemplate!.Id;
                newRule.DeploymentTemplate = template;
            }
            else
            {
                newRule.DeploymentTemplateId = null;
                newRule.DeploymentTemplate = null;
            }
            // One timestamp is taken here and shared by the rule, its source row and the change
            // record, so all rows of this add carry the same time.
            var now = _dateTimeProvider.UtcNow;
            newRule.CreatedAt = now;
            newRule.UpdatedAt = now;

            // Attributes point to the rule by navigation, so Entity Framework inserts the rule and
            // fills in their foreign key during the single save.
            foreach (var attr in parsedRule.Data.Item2)
            {
                _dbcontext.RuleAttributes.Add(new RuleAttribute()
                {
                    Type = attr.Type,
                    Name = attr.Name,
                    Value = attr.Value,
                    IDSRule = newRule,
                });
            }
            _logger.LogDebug("adding user added attributes passed in input, parsed attributes should be already added by now");
            if (input.RuleAttributes is not null)
            {
                // Only attributes marked UserAdded are taken from the input. Any other type is
                // ignored, because parsed attributes come from the source text alone.
                foreach (var attr in input.RuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded))
                {
                    await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute()
                    {
                        Type = RuleAttributeType.UserAdded,
                        Name = attr.Name,
                        Value = attr.Value,
                        IDSRule = newRule,
                    });
                }
            }

            await _dbcontext.RuleSources.AddAsync(new()
            {
                IDSRule = newRule,
                Name = input.SourceName,
                CreatedAt = now,
                UpdatedAt = now,
            });

            await _dbcontext.IDSRules.AddAsync(newRule);
            RuleChangeType changeType;
            // Example: with stored revisions 2 and 5, a new revision 7 gives NewRuleRevisionAdded
            // and a new revision 3 gives OldRuleRevisionAdded. An equal revision never reaches
            // this point because it was rejected above.
            if (rulesWithSameSidAndRevision is null || rulesWithSameSidAndRevision.Count == 0)
            {
                changeType = RuleChangeType.NewRuleAdded;
            }
            else
            {
                var latestRevision = rulesWithSameSidAndRevision.OrderByDescending(r => r.SignatureRev).First();
                if (newRule.SignatureRev > latestRevision.SignatureRev)
                {
                    changeType = RuleChangeType.NewRuleRevisionAdded;
                }
                else
                {
                    changeType = RuleChangeType.OldRuleRevisionAdded;
                }
            }
            // Each add gets a fresh version 7 Guid, which is time-ordered, as its correlation Id.
            // OldValue is null and NewValue holds the full source text.
            await _dbcontext.RuleChanges.AddAsync(new()
            {
                SignatureId = newRule.SignatureId,
                ChangesCorrelationId = Guid.CreateVersion7(),
                SignatureRev = newRule.SignatureRev,
                ChangeType = changeType,
                ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                OldValue = null,
                NewValue = newRule.SignatureSourceCode,
                CreatedBy = changedBy,
                CreatedAt = now,
            });
            _logger.LogDebug("saving changes to database");
            // Nothing is written before this call, so an early return leaves the database
            // unchanged. SaveChanges writes all staged rows in one transaction by default, so a
            // failure here stores none of them, and the catch below turns it into BackendError.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting AddNewIDSRuleAsync successfully");
            return new(success: true, statusCode: ResponseStatus.Ok, data: newRule.ToDto());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AddNewIDSRuleAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new(success: false, statusCode: ResponseStatus.BackendError, errorSummary: "Unexpected error encountered while adding new IDS Rule.");
        }
    }
}
