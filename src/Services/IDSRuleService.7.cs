/*
 * Adds a new IDS rule from submitted source code. It first checks that the referenced category and
 * clusters exist. Then it parses the signature, rejects a duplicate SID and revision, and rejects
 * enabling it while another revision of the same SID is enabled. User-supplied fields override the
 * parsed values. The rule, its parsed and user-added attributes, its source record and a change
 * record are queued on the same context and written by one SaveChangesAsync call. Each failure
 * ends the method with a ServiceResponse carrying a status instead of throwing.
 */
using System.IO.Compression;
using Amazon.NetworkFirewall.Model;
using CsvHelper;
using CsvHelper.Configuration;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Providers;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Serilog.Events;
using UuidExtensions;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
  /// <summary>
  /// Every early return happens before anything is added to the context, so a rejected input leaves
  /// nothing queued for saving.
  /// </summary>
  public async Task<ServiceResponse<IDSRuleOutputDto>> AddNewIDSRuleAsync(NewIDSRuleInputDto input, string changedBy)
  {
    try
    {
      _logger.LogDebug("Running AddNewIDSRuleAsync with input: {Input}.", input);
      // Stays null when no category Id is given, so the rule is then stored without a category.
      Category? cat = null;
      // Verify category exist
      if (input.Category?.Id is not null)
      {
        cat = await _dbcontext.Categories.FindAsync(input.Category.Id);

        if (cat is null)
        {
          _logger.LogWarning("Category with Id: {Id} not found", input.Category.Id);
          return new(false, ResponseStatus.NotFound, $"Category with Id: {input.Category.Id} not found");
        }
      }

      List<Cluster>? dbClusters = null;

      // Verify cluster Ids if rule to be deployed to any cluster
      if (input.WhereToDeploy != RuleToDeployType.None && input.Clusters is not null && input.Clusters.Count > 0)
      {
        // Loads only the clusters whose Id appears in the input list; the ones missing from the
        // database are found by comparing counts below.
        dbClusters = await _dbcontext.Clusters.Where(c => input.Clusters.Select(c => c.Id).Contains(c.Id)).ToListAsync();

        // Compares against distinct input Ids so duplicates are tolerated: input [1,1,2] with rows
        // 1 and 2 gives 2 == 2 and passes, while input [1,3] with only row 1 gives 1 != 2 and
        // reports 3.
        if (dbClusters.Count != input.Clusters.Select(c => c.Id).Distinct().Count())
        {
          var nfClusters = input.Clusters.Where(c => !dbClusters.Select(x => x.Id).Contains(c.Id)).ToList();
          _logger.LogWarning("Clusters with the following IDs were not found: {Clusters}", string.Join(", ", nfClusters.Select(c => c.Id.ToString())));
          return new(false, ResponseStatus.NotFound, $"Clusters with the following IDs were not found: {string.Join(", ", nfClusters.Select(c => c.Id.ToString()))}");
        }
      }

      // Parse rule
      var parsedRule = await ParseIDSRuleAsync(input.SignatureSourceCode, false);
      // Exit if error in parsing or if data is invalid
      if (!parsedRule.Success)
      {
        _logger.LogWarning("IDS Rule parsing error: {Desc}", parsedRule.Description);
        return new(false, ResponseStatus.ParseError, $"IDS Rule parsing error: {parsedRule.Description}");
      }

      // All stored revisions of the parsed SID are loaded untracked; the list serves both the
      // duplicate-revision check here and the change-type choice further down.
      var rule = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.SignatureId == parsedRule.Data!.Item1.SignatureId).ToListAsync();
      const string ruleAlreadyExError = "IDS Rule With Same SID & Revision already Exist.";
      if (rule != null && rule.Exists(r => r.SignatureRev == parsedRule.Data!.Item1.SignatureRev))
      {
        _logger.LogWarning(ruleAlreadyExError);
        // A same SID and revision duplicate is reported with the ParseError status, not a conflict
        // status.
        return new(false, ResponseStatus.ParseError, ruleAlreadyExError);
      }

      if (input.Status == SignatureStatus.Enabled)
      {
        // Runs only when the rule is being added as Enabled, so disabled revisions of an SID can
        // coexist freely.
        var otherRevsEnabledResponse = await IsRuleHavingOtherRevisionsEnabled(0, (Models.IDSRule)parsedRule.Data!.Item1);

        if (!otherRevsEnabledResponse.Success)
        {
          _logger.LogWarning("Error while verifying other rule revision status, description: {Desc}", otherRevsEnabledResponse.Description);
          return new(false, ResponseStatus.BackendError, "Error while verifying other rule revision status.");
        }

        if (otherRevsEnabledResponse.Data)
        {
          return new(false, ResponseStatus.BadRequest, $"{otherRevsEnabledResponse.Description}, you can not have two revisions of the same SID enabled at the same time.");
        }
      }

      // Use user entered values to override values from rule source
      var prule = (Models.IDSRule)parsedRule.Data!.Item1;
      prule.Status = input.Status;
      prule.Category = cat;
      prule.SignatureAction = !string.IsNullOrWhiteSpace(input.SignatureAction) ? input.SignatureAction : parsedRule.Data!.Item1.SignatureAction;
      // Priority is overridden only by a positive value, so an input of 0 or null keeps the
      // priority parsed from the source.
      prule.SignaturePriority = input.SignaturePriority is not null && input.SignaturePriority > 0 ? input.SignaturePriority : parsedRule.Data!.Item1.SignaturePriority;
      prule.SignatureTarget = !string.IsNullOrWhiteSpace(input.SignatureTarget) ? input.SignatureTarget : parsedRule.Data!.Item1.SignatureTarget;
      // Unlike the other overrides, any non-null threshold replaces the parsed one.
      prule.SignatureThreshold = input.SignatureThreshold is not null ? input.SignatureThreshold : parsedRule.Data!.Item1.SignatureThreshold;
      prule.CreatedAt = _dateTimeProvider.UtcNow;
      prule.UpdatedAt = _dateTimeProvider.UtcNow;

      // Add parsed attributes to DB
      foreach (var a in parsedRule.Data!.Item2)
      {
        // Attributes reference the rule through the navigation property, so the foreign key is
        // filled in when the rule is inserted during SaveChangesAsync.
        _dbcontext.RuleAttributes.Add(new RuleAttribute() { Type = a.Type, Name = a.Name, Value = a.Value, IDSRule = prule });
        _logger.LogTraceIfDebugBuild("added attribute with Name: {Name} ,Value: {Value}", a.Name, a.Value);
      }

      _logger.LogDebug("adding user added attributes passed in input, parsed attributes should be already added by now");
      // Add user added attributes to DB
      if (input.RuleAttributes is not null)
      {
        // Only input attributes of type UserAdded are stored; any other attribute types sent in
        // the input are ignored, since parsed ones come from the source code.
        foreach (var a in input.RuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded))
        {
          await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute() { Type = RuleAttributeType.UserAdded, Name = a.Name, Value = a.Value, IDSRule = prule });
        }
      }

      // One timestamp is shared by the source record and the change record so they carry the same
      // creation time.
      var ruleAdditionTime = _dateTimeProvider.UtcNow;

      // add source
      await _dbcontext.RuleSources.AddAsync(new RuleSource { IDSRule = prule, Name = input.SourceName, CreatedAt = ruleAdditionTime, UpdatedAt = ruleAdditionTime });

      // Set deployment information
      prule.WhereToDeploy = input.WhereToDeploy;

      // When deployment is requested but no cluster Ids were sent, dbClusters is null and the rule
      // is saved with no clusters attached.
      if ((input.WhereToDeploy != RuleToDeployType.None) && (dbClusters is not null))
      {
        prule.Clusters = dbClusters;
      }

      // Add new rule record to database
      await _dbcontext.IDSRules.AddAsync(prule);

      RuleChangeType chTp;
      // Set rule change type to be placed in Rule Change record
      if (rule is null || rule.Count == 0)
      {
        chTp = RuleChangeType.NewRuleAdded; //Rule with SID did not exist previously
      }
      else
      {
        // The equal-revision case was already rejected above, so only greater or smaller remain:
        // with stored revisions 2 and 5, uploading 6 is a new revision and uploading 4 is an old
        // one.
        var latestInServer = rule.OrderByDescending(r => r.SignatureRev).First();
        // Rule with SID already exist we need to check is uploaded revision is greater than whats is in server
        if (prule.SignatureRev > latestInServer.SignatureRev) //newer revision
        {
          chTp = RuleChangeType.NewRuleRevisionAdded;
        }
        else
        {
          chTp = RuleChangeType.OldRuleRevisionAdded;
        }
      }

      // Add new record in Rule Change database
      await _dbcontext.RuleChanges.AddAsync(new()
      {
        SignatureId = prule.SignatureId,
        ChangesCorrelationId = Uuid7.Guid(),
        SignatureRev = prule.SignatureRev,
        ChangeType = chTp,
        ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
        OldValue = null,
        NewValue = prule.SignatureSourceCode,
        CreatedBy = changedBy,
        CreatedAt = ruleAdditionTime
      });

      // Save changes to db as transaction
      _logger.LogDebug("saving changes to database");
      // If this throws, nothing is committed and the catch block returns a BackendError response.
      await _dbcontext.SaveChangesAsync();

      _logger.LogDebug("Exiting AddNewIDSRuleAsync successfully");

      return new(true, ResponseStatus.Ok, ConvertToIDSRuleOutputDto(prule));
    }
    catch (Exception ex)
    {
      // Only the message is logged at error level; the full exception with stack trace goes to the
      // debug log, and the caller receives a generic message.
      _logger.LogError("Error in AddNewIDSRuleAsync: {Msg}", ex.Message);
      _logger.LogDebug(ex.ToString());
      return new(false, ResponseStatus.BackendError, "Unexpected error encountered while adding new IDS Rule.");
    }
  }
}
