/*
 * Rewrites the text of an intrusion-detection rule through a set of independent string transforms.
 * Each transform takes the current rule text and returns either an edited copy or the input
 * unchanged, so a caller can chain them by feeding each result into the next. The keyword
 * transforms replace an existing target or threshold keyword or, when none is found, splice a new
 * one in at the end of the rule. The metadata transforms append key-value pairs to the first
 * metadata keyword, or create one if there is none. All patterns are compiled once through a
 * shared per-pattern regex cache, and two private checks compare a rule against the database and
 * against a list of defined variables.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BrameRix.Data;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

/// <summary>
/// This service handles Rules Management tasks
/// </summary>
public partial class IDSRuleService : IIDSRuleService
{
#region Rules Service

  

#region Helpers

/// <summary>
/// Transforms the target keyword within the provided rule source code using heuristic logic or a specified signature target.
/// </summary>
/// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
/// <param name="useHeuristicsToSetTargetKeyword">Specifies whether to use heuristics to determine the target keyword.</param>
/// <param name="sourceCode">The source rule code that needs potential transformation.</param>
/// <param name="signatureTarget">The signature target to be inserted into the rule source code if applicable.</param>
/// <returns>The updated source code string with the target keyword transformed.</returns>
  internal async Task<string> TransformTargetKeywordAsync(bool applyTransformation, bool useHeuristicsToSetTargetKeyword, string sourceCode, string signatureTarget)
  {
    _logger.LogTraceIfDebugBuild("Running TransformTargetKeywordAsync with applyTransformation: {applyTransformation}, useHeuristicsToSetTargetKeyword: {useHeur}, sourceCode: {code} , signatureTarget: {target}",
      applyTransformation, useHeuristicsToSetTargetKeyword, sourceCode, signatureTarget);
    
    // Run Heuristics if SignatureTarget is empty,
    if (string.IsNullOrWhiteSpace(signatureTarget))
    {
      // No option selected to use heuristics to set target keyword, return current source code
      if(useHeuristicsToSetTargetKeyword == false)
      {
        // This branch is gated only by useHeuristicsToSetTargetKeyword. applyTransformation is not
        // consulted on the heuristic path, so heuristics can add a target even when
        // applyTransformation is false.
        _logger.LogTraceIfDebugBuild("Skipping Target Keyword Transformation using Heuristics");
        return sourceCode;
      }
      
      // Run heuristics to set target keyword
      _logger.LogTraceIfDebugBuild("Using Heuristics to Transform Target Keyword");
      // The heuristics receive the untouched source code. When they fail (Success is false), the
      // rule is returned unchanged instead of raising an error, so a failed guess never stops the
      // transforms that follow.
      var heuristicResult = await GetRuleTargetKeywordValueUsingHeuristicsAsync(sourceCode);
      if (heuristicResult.Success == false)
      {
        _logger.LogTraceIfDebugBuild("Heuristics failed to determine the target Keyword value, skipping...");
        return sourceCode;
      }
      
      // Heuristics Success
      _logger.LogTraceIfDebugBuild("Inserting Target Keyword to Rule string using Heuristics results");
      // Builds the keyword with a leading space and a trailing semicolon; for example, Data
      // "dest_ip" gives " target: dest_ip;".
      var ruleTargetKeyword = $" target: {heuristicResult.Data};";

      var targetPatternCheckerRegex = GetOrAddCompiledRegex(TargetPattern);
      // Heuristics only add a target and never overwrite one. If TargetPattern already matches,
      // the existing keyword is kept and the warning below is logged.
      if (targetPatternCheckerRegex.IsMatch(sourceCode) == false)
      {
        var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
        // Regex.Replace swaps every EndOfRulePattern match for ';' + keyword + ')', so the new
        // keyword always sits between a semicolon and a closing parenthesis.
        return endOfRuleRegex.Replace(sourceCode, ";" + ruleTargetKeyword + ")");
      }
      
      // Rule already Have target Keyword
      _logger.LogWarning("Skipping target keyword insertion, found Target Keyword present in rule: {Code}", sourceCode);
      return sourceCode;

    }

    // SignatureTarget present skip heuristics

    // Apply Transformation set to false, return current source code,
    if (applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Target Keyword Transformation since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      // Unlike the heuristic path, an explicit signatureTarget is applied only when
      // applyTransformation is true.
      return sourceCode;
    }
    
    // Insert/Update the Target Keyword based on the provided signature target
    _logger.LogTraceIfDebugBuild("Injecting SignatureTarget to Rule string");
    var ruleRevisedTarget = $" target: {signatureTarget};";
      
    // Determine if rule has target keyword using pattern
    var targetKeywordRegex = GetOrAddCompiledRegex(TargetPattern);
    // An explicit target overrides an existing one. Regex.Replace without a count rewrites every
    // TargetPattern match with the new keyword, so any target value already in the rule is
    // discarded.
    if (targetKeywordRegex.IsMatch(sourceCode))
    {
      return targetKeywordRegex.Replace(sourceCode, ruleRevisedTarget); // Update the Rule Source Code Target
    }
      
    // No match found, Add target To Rule at the end of rule
    var endOfRuleRegex2 = GetOrAddCompiledRegex(EndOfRulePattern);
    // The rule has no target yet, so it is spliced in at the end-of-rule match using the same ';'
    // + keyword + ')' replacement as the heuristic path.
    return endOfRuleRegex2.Replace(sourceCode, ";" + ruleRevisedTarget + ")");
  }

  
  /// <summary>
  /// Transforms the threshold keyword in the provided rule source code based on the given signature threshold.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source rule code that needs potential transformation.</param>
  /// <param name="signatureThreshold">The signature threshold object containing type, track, count, and seconds to be transformed into the rule source code.</param>
  /// <returns>The updated source code string with the threshold keyword transformed if applyTransformation is true and signatureThreshold is not null; otherwise, the original source code is returned.</returns>
  internal async Task<string> TransformThresholdKeywordAsync(bool applyTransformation, string sourceCode, SignatureThreshold signatureThreshold)
  {
    _logger.LogTraceIfDebugBuild("Running TransformThresholdKeywordAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , signatureThreshold: {threshold}",
      applyTransformation, sourceCode, signatureThreshold);

    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Threshold Keyword Transformation since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      // Both gates return the input string itself, so callers can chain this method without
      // checking whether anything changed.
      return sourceCode;
    }

    // If no options present in signatureThreshold, return current source code
    if (signatureThreshold == null)
    {
      _logger.LogTraceIfDebugBuild("Skipping Threshold Keyword Transformation since signatureThreshold is null");
      return sourceCode;
    }
    
    // Transform the SignatureThreshold in the rule
    _logger.LogTraceIfDebugBuild("Transforming SignatureThreshold in Rule string");
    // All four properties are interpolated verbatim; for example, Type limit, Track by_src, Count
    // 1 and Seconds 60 give " threshold: type limit, track by_src, count 1, seconds 60;".
    var ruleRevisedThreshold = $" threshold: type {signatureThreshold.Type}, track {signatureThreshold.Track}, count {signatureThreshold.Count}, seconds {signatureThreshold.Seconds};";

    // Determine if rule has a threshold keyword using pattern
    var thresholdKeywordRegex = GetOrAddCompiledRegex(ThresholdPattern);
    // Every ThresholdPattern match is replaced, not just the first. A rule that already has a
    // threshold therefore ends up with the new values in place of the old ones.
    if (thresholdKeywordRegex.IsMatch(sourceCode))
    {
      return thresholdKeywordRegex.Replace(sourceCode, ruleRevisedThreshold);
    }
      
    // No match found, Add threshold To Rule at the end of rule
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    // Without an existing threshold, the keyword is added at the end-of-rule match in the same way
    // as a target.
    return endOfRuleRegex.Replace(sourceCode, ";" + ruleRevisedThreshold + ")");
  }
  
  
  /// <summary>
  /// Injects user-added attributes into the metadata keyword of the provided rule source code.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source rule code that needs updating.</param>
  /// <param name="ruleAttributes">A list of rule attributes containing user-added attributes to be injected.</param>
  /// <returns>The updated source code with user-added attributes injected into the metadata keyword.</returns>
  internal async Task<string> InjectUserAddedAttributesAsync(bool applyTransformation, string sourceCode, ICollection<RuleAttribute> ruleAttributes)
  {
    _logger.LogTraceIfDebugBuild("Running InjectUserAddedAttributesAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleAttributes: {attrs}",
      applyTransformation, sourceCode, ruleAttributes);

    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }

    // ruleAttributes is null, skip
    if (ruleAttributes == null)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since ruleAttributes is null");
      // Both a false flag and a null collection leave the rule as it was.
      return sourceCode;
    }

    // Check for UserAdded attributes
    var userAddedAttributes = ruleAttributes.Where(ra => ra.Type == RuleAttributeType.UserAdded).ToList();
    // Only RuleAttributeType.UserAdded entries are used, and every other attribute type in the
    // collection is ignored. If the filter finds nothing, the rule is returned unchanged.
    if (userAddedAttributes.Count == 0)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since there is none.");
      return sourceCode;
    }
    
    // UserAdded attributes present in ruleAttributes, update rule
    _logger.LogTraceIfDebugBuild("Injecting User Added attributes to metadata Keyword");
    var attributesString = "";
    // Joins the pairs as "Name Value" with ", " between them, skipping the separator after the
    // element that equals the list's last item; for example, (priority, 1) and (owner, soc) give
    // "priority 1, owner soc".
    userAddedAttributes.ForEach(attr =>
    {
      attributesString += $"{attr.Name} {attr.Value}";
      if (userAddedAttributes.Last().Equals(attr) == false)
      {
        attributesString += ", ";
      }
    });
    
    var metadataAttributeRegex = GetOrAddCompiledRegex(MetadataAttributePattern);
    var metadataMatch = metadataAttributeRegex.Match(sourceCode);
    // Only the first metadata match is rewritten, because the Replace call below passes a count of
    // 1.
    if (metadataMatch.Success)
    {
      // The matched text is trimmed, its trailing ';' is dropped, the new pairs are appended after
      // ", " and the ';' is restored. For example, "metadata: a 1;" becomes "metadata: a 1,
      // priority 1;". Trim also drops any surrounding whitespace that was part of the match.
      return metadataAttributeRegex.Replace(sourceCode,
        metadataMatch.Value.Trim().TrimEnd(';') + ", " + attributesString + ";", 1);
    }
    
    // No Metadata Keyword Present, Injecting
    string injectionString = "metadata: " + attributesString + ";";
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    // With no metadata keyword present, a new "metadata: ...;" keyword is spliced in at the
    // end-of-rule match. Here the replacement puts a space after the semicolon.
    return endOfRuleRegex.Replace(sourceCode, "; " + injectionString + ")");
  }
  
  
  /// <summary>
  /// Injects the Rule ID into the metadata keyword section of the provided source code if the transformations are applicable.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied to the source code.</param>
  /// <param name="sourceCode">The source code where the Rule ID is to be injected.</param>
  /// <param name="ruleId">The Rule ID to be injected into the metadata keyword.</param>
  /// <returns>The modified source code with the Rule ID injected into the metadata keyword, or the original source code if conditions are not met.</returns>
  internal async Task<string> InjectRuleIdAsync(bool applyTransformation, string sourceCode, long ruleId)
  {
    _logger.LogTraceIfDebugBuild("Running InjectRuleIdAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleId: {id}",
      applyTransformation, sourceCode, ruleId);

    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule ID since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }

    // ruleId is 0, skip
    if (ruleId == 0)
    {
      // Zero is treated as "no ID", the same value IsRuleHavingOtherRevisionsEnabled uses for a
      // rule that is not yet stored, so nothing is injected. Other values, including negative
      // ones, are written as they are.
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule ID since ruleId is 0");
      return sourceCode;
    }

    // RuleId present, update rule
    _logger.LogTraceIfDebugBuild("Injecting Rule ID to metadata Keyword");
    // This key and the numeric ID are added as one "key value" metadata pair.
    const string ruleIdKeyword = "BrameRixRuleID";
    
    var metadataAttributeRegex = GetOrAddCompiledRegex(MetadataAttributePattern);
    var metadataMatch = metadataAttributeRegex.Match(sourceCode);
    if (metadataMatch.Success)
    {
      // The pair is appended to the first metadata keyword only; for example, ruleId 42 turns
      // "metadata: a 1;" into "metadata: a 1, " followed by the key, " 42;".
      return metadataAttributeRegex.Replace(sourceCode,
        metadataMatch.Value.Trim().TrimEnd(';') + $", {ruleIdKeyword} {ruleId};", 1);
    }
    
    // No Metadata Keyword Present, Injecting
    string injectionString = $"metadata: {ruleIdKeyword} {ruleId};";
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    // Without a metadata keyword, a new one holding only the ID pair is added at the end of the
    // rule.
    return endOfRuleRegex.Replace(sourceCode, "; " + injectionString + ")");
  }

  
  /// <summary>
  /// Injects a rule URL into the metadata keyword section of the provided source code.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source code where the rule URL should be injected.</param>
  /// <param name="url">The rule URL to be injected.</param>
  /// <returns>The updated source code with the rule URL injected into the metadata keyword, or the original source code if conditions are not met.</returns>
  internal async Task<string> InjectRuleUrlAsync(bool applyTransformation, string sourceCode, string url)
  {
    _logger.LogTraceIfDebugBuild("Running InjectRuleUrlAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , url: {url}",
      applyTransformation, sourceCode, url);
    
    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule URL since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }

    // url is null, skip
    if (string.IsNullOrWhiteSpace(url))
    {
      // Empty and whitespace-only URLs are skipped as well as null.
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule URL since url is null");
      return sourceCode;
    }
    
    // Rule Url present in url, update rule
    _logger.LogTraceIfDebugBuild("Injecting Rule URL to metadata Keyword");
    const string ruleUrlKeyword = "BrameRixRuleURL";
    
    var metadataAttributeRegex = GetOrAddCompiledRegex(MetadataAttributePattern);
    var metadataMatch = metadataAttributeRegex.Match(sourceCode);
    if (metadataMatch.Success)
    {
      // The URL is inserted verbatim into the metadata pair, with no escaping or validation.
      return metadataAttributeRegex.Replace(sourceCode,
        metadataMatch.Value.Trim().TrimEnd(';') + $", {ruleUrlKeyword} {url};", 1);
    }
    
    // No Metadata Keyword Present, Injecting
    string injectionString = $"metadata: {ruleUrlKeyword} {url};";
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    return endOfRuleRegex.Replace(sourceCode, "; " + injectionString + ")");
  }
  
  
  /// <summary>
  /// Injects the rule category name into the metadata keyword section of the provided source code.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source code where the rule category name should be injected.</param>
  /// <param name="categoryName">The rule category name to be injected.</param>
  /// <returns>The updated source code with the rule category name injected into the metadata keyword, or the original source code if conditions are not met.</returns>
  internal async Task<string> InjectRuleCategoryAsync(bool applyTransformation, string sourceCode, string categoryName)
  {
    _logger.LogTraceIfDebugBuild("Running InjectRuleCategoryAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , categoryName: {cat}",
      applyTransformation, sourceCode, categoryName);

    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }

    // categoryName is null, skip
    if (string.IsNullOrWhiteSpace(categoryName))
    {
      // Empty and whitespace-only category names are skipped as well as null.
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since categoryName is null");
      return sourceCode;
    }
    
    // Rule Category Name present in categoryName, inject into rule
    _logger.LogTraceIfDebugBuild("Injecting Rule Category to metadata Keyword");
    const string ruleCategoryKeyword = "BrameRixRuleCategory";

    var metadataAttributeRegex = GetOrAddCompiledRegex(MetadataAttributePattern);
    var metadataMatch = metadataAttributeRegex.Match(sourceCode);
    if (metadataMatch.Success)
    {
      // The category name is appended verbatim as the value of the category key in the first
      // metadata keyword.
      return metadataAttributeRegex.Replace(sourceCode,
        metadataMatch.Value.Trim().TrimEnd(';') + $", {ruleCategoryKeyword} {categoryName};", 1);
    }
    
    // No Metadata Keyword Present, Injecting
    string injectionString = $"metadata: {ruleCategoryKeyword} {categoryName};";
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    return endOfRuleRegex.Replace(sourceCode, "; " + injectionString + ")");
  }
  
  
  /// <summary>
  /// Injects extracted references (RuleRefrence) present in the rule attributes collection into the metadata keyword section of the provided source code.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source code where the extracted references should be injected.</param>
  /// <param name="ruleAttributes">The collection of rule attributes that might contain the references to be injected.</param>
  /// <returns>The updated source code with the extracted references injected into the metadata keyword, or the original source code if conditions are not met.</returns>
  internal async Task<string> InjectExtractedReferencesAsync(bool applyTransformation, string sourceCode, ICollection<RuleAttribute> ruleAttributes)
  {
    _logger.LogTraceIfDebugBuild("Running InjectExtractedReferencesAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleAttributes: {attrs}",
      applyTransformation, sourceCode, ruleAttributes);

    // Apply Transformation set to false, return current source code,
    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }

    // ruleAttributes is null, skip
    if (ruleAttributes == null)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Extracted References since ruleAttributes is null");
      return sourceCode;
    }

    // Check for extracted references
    var extractedReferences = ruleAttributes.Where(ra => ra.Type == RuleAttributeType.RuleRefrence).ToList();
    // Only attributes of type RuleRefrence are used. Extracted references and user-added
    // attributes live in the same collection, and each inject method picks out its own type.
    if (extractedReferences.Count == 0)
    {
      _logger.LogTraceIfDebugBuild("Skipping Injecting Extracted References since there is none.");
      return sourceCode;
    }
    
    // extracted references present in ruleAttributes, update rule
    _logger.LogTraceIfDebugBuild("Injecting Extracted References attributes to metadata Keyword");
    var attributesString = "";
    // Uses the same "Name Value" join with ", " separators as the user-added attributes, so two
    // references give "n1 v1, n2 v2".
    extractedReferences.ForEach(attr =>
    {
      attributesString += $"{attr.Name} {attr.Value}";
      if (extractedReferences.Last().Equals(attr) == false)
      {
        attributesString += ", ";
      }
    });
    
    var metadataAttributeRegex = GetOrAddCompiledRegex(MetadataAttributePattern);
    var metadataMatch = metadataAttributeRegex.Match(sourceCode);
    if (metadataMatch.Success)
    {
      // The references are appended to the first metadata keyword, keeping everything that is
      // already there.
      return metadataAttributeRegex.Replace(sourceCode,
        metadataMatch.Value.Trim().TrimEnd(';') + ", " + attributesString + ";", 1);
    }
    
    // No Metadata Keyword Present, Injecting
    string injectionString = "metadata: " + attributesString + ";";
    var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
    // When there is no metadata keyword, one is created at the end of the rule holding only the
    // references.
    return endOfRuleRegex.Replace(sourceCode, "; " + injectionString + ")");
  }
  
  
  /// <summary>
  /// Transforms occurrences of "$EXTERNAL_NET" to "any" in the provided source code if the transformation is enabled.
  /// </summary>
  /// <param name="applyTransformation">Indicates whether the transformation should be applied.</param>
  /// <param name="sourceCode">The source code that needs the transformation to be applied.</param>
  /// <returns>The source code with the transformation applied, or the original source code if the transformation is skipped.</returns>
  internal async Task<string> TransformExternalNetToAnyAsync(bool applyTransformation, string sourceCode)
  {
    _logger.LogTraceIfDebugBuild("Running TransformExternalNetToAnyAsync with applyTransformation: {applyTransformation}, sourceCode: {code}",
      applyTransformation, sourceCode);

    if(applyTransformation == false)
    {
      _logger.LogTraceIfDebugBuild("Skipping Transforming $EXTERNAL_NET to Any since applyTransformation is set to: {applyTransformation}",
        applyTransformation);
      return sourceCode;
    }
      
    _logger.LogTraceIfDebugBuild("Transforming $EXTERNAL_NET to Any");
    // Only the first NetworkPattern match is located, and the replacement is confined to text
    // identical to that match.
    var matchingRegex = GetOrAddCompiledRegex(NetworkPattern);
    var matches = matchingRegex.Match(sourceCode);
    if (matches.Success)
    {
      // string.Replace swaps every ordinal occurrence of the matched text in the whole rule, and
      // inside it every "$EXTERNAL_NET" becomes "any". For example, a match "$EXTERNAL_NET any ->
      // $HOME_NET any" becomes "any any -> $HOME_NET any". Any "$EXTERNAL_NET" outside text
      // identical to the match is left alone.
      return  sourceCode.Replace(matches.Value, matches.Value.Replace("$EXTERNAL_NET", "any")); 
    }
      
    // If NetworkPattern does not match, the rule is returned unchanged and a trace message records
    // it.
    _logger.LogTraceIfDebugBuild("Failed to Transform $EXTERNAL_NET to Any since regex matching failed with rule: {code}", sourceCode);
    return sourceCode;
  }
  
#region Private

  /// <summary>
  /// A ruleId of 0 stands for a rule that is not yet stored, so every enabled rule with the same
  /// SignatureId counts. Otherwise the rule's own row is excluded. On success Data is true when at
  /// least one such rule exists, and false when none does. Any exception becomes Success false with
  /// BackendError, so callers must check Success before trusting Data.
  /// </summary>
  private async Task<ServiceResponse<bool>> IsRuleHavingOtherRevisionsEnabled(long ruleId, IDSRule rule)
  {
    try
    {
      _logger.LogDebug("Running IsRuleHavingOtherRevisionsEnabled");

      // AsNoTracking makes this a read-only query whose rows are not attached to the context. The
      // ruleId == 0 test and the SignatureId/Status filter are both translated into the database
      // query.
      var otherRevisionOfRuleWithIdIsEnabled = await _dbcontext.IDSRules.AsNoTracking()
          .Where(r => ruleId == 0 || r.Id != ruleId)  // Check all rules, or look for rules other than itself
          .Where(r => r.SignatureId == rule.SignatureId && r.Status == SignatureStatus.Enabled)
          .ToListAsync();
      
      // Any enabled rule with the same SignatureId counts here, whatever its revision number.
      if (otherRevisionOfRuleWithIdIsEnabled.Count > 0)
      {
        var message = "";
        if (ruleId == 0)
        {
          // The description lists the SignatureRev values of the matches; for example, SID 2001
          // with revisions 3 and 5 enabled ends with "Enabled: 3,5".
          message = $"New Rule with SID: {rule.SignatureId} have the following Revisions Enabled: {string.Join(",", otherRevisionOfRuleWithIdIsEnabled.Select(x => x.SignatureRev))}";
        }
        else
        {
          message = $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have the following Other Revisions Enabled: {string.Join(",", otherRevisionOfRuleWithIdIsEnabled.Select(x => x.SignatureRev))}";
        }
        _logger.LogDebug(message);
        // Finding other enabled revisions is still a successful check; the answer is carried in
        // Data, not in Success or the status code.
        return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, description: message, data: true);
      } 

      _logger.LogDebug("Rules with Id: {id} and SID: {sid} have no Other Revisions Enabled", ruleId, rule.SignatureId);
      return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, description: $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have no Other Revisions Enabled", data: false);
    }
    catch (Exception ex)
    {
      // The short message is logged at Error and the full exception text at Debug, so stack traces
      // appear only when debug logging is on.
      _logger.LogError("Error in IsRuleHavingOtherRevisionsEnabled: {msg}", ex.Message);
      _logger.LogDebug(ex.ToString());
      return new ServiceResponse<bool>(success: false, statusCode: ResponseStatus.BackendError,
        description: "Unexpected error encountered while running IsRuleHavingOtherRevisionsEnabled.");
    }
  }
  
  
  /// <summary>
  /// Returns Success true with no Data when every variable is defined. Otherwise it returns
  /// NotFound with the undefined names in Data, or BackendError if extraction throws.
  /// </summary>
  private async Task<ServiceResponse<ICollection<string>>> IsRuleVariablesDefinedInList(string ruleNetworkSection, ICollection<string> definedVariables)
  {
    try
    {
      // Match variables inside square brackets or outside
      var variablesPatternMatch = Regex.Matches(ruleNetworkSection, @"(\$[^\s,\[\]]+)");
      
      // Each match starts at '$' and runs until whitespace, a comma or a bracket. For example,
      // "[$HOME_NET,!$DNS_SERVERS] any" yields "$HOME_NET" and "$DNS_SERVERS", and the '!' is
      // never captured. Every '$' is then stripped and Distinct removes repeated names.
      var ruleVariables = variablesPatternMatch.Select(v => v.Value.Replace("$", "")).Distinct().ToList();
      // Membership is decided by definedVariables.Contains, so the defined names must be stored
      // without the '$'. A null list throws here and ends in the catch block.
      var variablesFoundInDefinedList = ruleVariables.Where(x => definedVariables.Contains(x)).Distinct().ToList();
      var undefinedRuleVariables = ruleVariables.Where(x => !variablesFoundInDefinedList.Contains(x)).Distinct().ToList();
      // Both lists are distinct, so the counts differ exactly when some name is undefined. A
      // section with no variables gives two empty lists and passes.
      if (variablesFoundInDefinedList.Count != ruleVariables.Count)
      {
        _logger.LogTraceIfDebugBuild("The following rule variables where not found in defined rules variables list {val}.", string.Join(",", undefinedRuleVariables));
        return new ServiceResponse<ICollection<string>>(
          success: false, 
          statusCode: ResponseStatus.NotFound, 
          description: "The following rule variables where not found in defined rules variables list " + string.Join(",", undefinedRuleVariables) + ".",
          data: undefinedRuleVariables);
      }
      
      // The success response carries no data; only the failure case returns the list of undefined
      // names.
      return new ServiceResponse<ICollection<string>>(success: true, statusCode: ResponseStatus.Ok);
    }
    catch (Exception ex)
    {
      _logger.LogError("Error in IsRuleVariablesDefinedInList: {msg}", ex.Message);
      _logger.LogDebug(ex.ToString());
      return new ServiceResponse<ICollection<string>>(success: false, statusCode: ResponseStatus.BackendError,
        description: "Unexpected error encountered while extracting rule variables.");
    }
  }
  

#endregion Private

#endregion Helpers

  /// <summary>
  /// Regexes are cached by their pattern text, so the cost of RegexOptions.Compiled is paid once
  /// per pattern and the instance is reused by every transform. Under contention
  /// ConcurrentDictionary.GetOrAdd may run the factory more than once, but all callers receive the
  /// single stored instance.
  /// </summary>
  private Regex GetOrAddCompiledRegex(string pattern)
  {
    return _regexCache.GetOrAdd(pattern, pat => new Regex(pat, RegexOptions.Compiled));
  }

#endregion Rules Service

}
