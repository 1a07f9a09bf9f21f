/*
 * Rewrites Suricata-style rule text and runs a few rule and category checks against the database.
 * Most methods take the rule string and a flag, return the text unchanged when the flag is false
 * or their input is missing, and otherwise either replace an existing keyword or put a new one in
 * at the end of the rule through EndOfRulePattern. The metadata injectors add to the first
 * metadata keyword they find, so running several of them in a row gathers their entries into one
 * keyword. All patterns go through a shared static regex cache. The database helpers report
 * results and errors as a ServiceResponse and do not throw.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Constraints;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AwsNetworkFirewallService;
using Microsoft.EntityFrameworkCore;
using NetTools;
using SuricataNetCli;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// An explicit signatureTarget wins. With applyTransformation true it overwrites the target
        /// keyword or appends one. With no signatureTarget, applyTransformation is never read: only
        /// useHeuristicsToSetTargetKeyword decides whether a heuristic value is added, and that
        /// path never overwrites a target already in the rule.
        /// </summary>
        internal async Task<string> TransformTargetKeywordAsync(bool applyTransformation, bool useHeuristicsToSetTargetKeyword, string sourceCode, string signatureTarget)
        {
            _logger.LogTraceIfDebugBuild("Running TransformTargetKeywordAsync with applyTransformation: {applyTransformation}, useHeuristicsToSetTargetKeyword: {useHeur}, sourceCode: {code} , signatureTarget: {target}", applyTransformation,  useHeuristicsToSetTargetKeyword,  sourceCode, signatureTarget);

            // A whitespace-only target such as "  " counts as absent and sends the call down the
            // heuristics path.
            var hasSignatureTarget = !string.IsNullOrWhiteSpace(signatureTarget);

            if (!hasSignatureTarget)
            {
                if(!useHeuristicsToSetTargetKeyword) {
                     _logger.LogTraceIfDebugBuild("Skipping Target Keyword Transformation using Heuristics");
                    return sourceCode;
                }  

                _logger.LogTraceIfDebugBuild("Using Heuristics to Transform Target Keyword");
                // If the heuristics fail, the rule text is returned unchanged and no error is
                // raised.
                var heuristicsResult = await GetRuleTargetKeywordValueUsingHeuristicsAsync(sourceCode);
                if (heuristicsResult.Success) 
                {
                    _logger.LogTraceIfDebugBuild("Inserting Target Keyword to Rule string using Heuristics results");

                    // The leading space and the trailing semicolon make this a separate rule
                    // option; a value V becomes " target: V;".
                    var targetKeywordString = $" target: {heuristicsResult.Data};";


                    var regex = GetOrAddCompiledRegex(TargetPattern);
                    // The keyword is only put in when the rule has no target yet, so a heuristic
                    // value never replaces one the rule already states.
                    if (!regex.IsMatch(sourceCode)) 
                    {
                        
                        var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
                        // Whatever EndOfRulePattern matches is replaced by ";", the keyword and
                        // ")". The keyword therefore follows the last option and the option list
                        // is closed again. Without a count, every match is replaced.
                        return regexEndofRule.Replace(sourceCode, $";{targetKeywordString})");

                    } 
                    else 
                    {
                        _logger.LogWarning("Skipping target keyword insertion, found Target Keyword present in rule: {Code}", sourceCode);
                        return sourceCode;
                    } 

                }
                _logger.LogTraceIfDebugBuild("Heuristics failed to determine the target Keyword value, skipping...");
                return sourceCode;
            }

                
            // This check comes after the signatureTarget test, so it only controls the
            // explicit-target path.
            if (!applyTransformation)
            {
                _logger.LogTraceIfDebugBuild("Skipping Target Keyword Transformation since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Injecting SignatureTarget to Rule string");
            var signatureTargetString = $" target: {signatureTarget};";
            var regex1 = GetOrAddCompiledRegex(TargetPattern);

            if(regex1.IsMatch(sourceCode))
            {
                // Every TargetPattern match is replaced, so an existing target value is
                // overwritten rather than repeated.
                return regex1.Replace(sourceCode, signatureTargetString);
            }
            else
            {

                var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
                return regexEndofRule.Replace(sourceCode, $";{signatureTargetString})");
            }
        }


        /// <summary>
        /// Sets the threshold keyword from the four fields of signatureThreshold. It replaces an
        /// existing threshold or appends a new one at the rule end.
        /// </summary>
        internal async Task<string> TransformThresholdKeywordAsync(bool applyTransformation, string sourceCode, SignatureThreshold signatureThreshold)
        {
            _logger.LogTraceIfDebugBuild("Running TransformThresholdKeywordAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , signatureThreshold: {threshold}", applyTransformation ,sourceCode,  signatureThreshold);
            

            if (!applyTransformation)
            {

                _logger.LogTraceIfDebugBuild("Skipping Threshold Keyword Transformation since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            if(signatureThreshold == null)
            {
                _logger.LogTraceIfDebugBuild("Skipping Threshold Keyword Transformation since signatureThreshold is null");
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Transforming SignatureThreshold in Rule string");
            // With Type limit, Track by_src, Count 5 and Seconds 60, this gives " threshold: type
            // limit, track by_src, count 5, seconds 60;".
            var thresholdString = $" threshold: type {signatureThreshold.Type}, track {signatureThreshold.Track}, count {signatureThreshold.Count}, seconds {signatureThreshold.Seconds};";
            var regex = GetOrAddCompiledRegex(ThresholdPattern);

            if(regex.IsMatch(sourceCode))
            {
                // Every ThresholdPattern match gets the same new text, so the old threshold values
                // are dropped.
                return regex.Replace(sourceCode, thresholdString);
            }
            else
            {
                var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
                return regexEndofRule.Replace(sourceCode, $";{thresholdString})");
            }
        }

        /// <summary>
        /// Adds the UserAdded attributes as "name value" entries in the rule's metadata keyword. A
        /// metadata keyword is created when the rule has none.
        /// </summary>
        internal async Task<string> InjectUserAddedAttributesAsync(bool applyTransformation, string sourceCode, ICollection<RuleAttribute> ruleAttributes)
        {
            _logger.LogTraceIfDebugBuild("Running InjectUserAddedAttributesAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleAttributes: {attrs}", applyTransformation, sourceCode, ruleAttributes);
            

            if (!applyTransformation)
            {

                _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            if(ruleAttributes == null)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since ruleAttributes is null");
                return sourceCode;
            }


            // Only UserAdded attributes are taken here; RuleRefrence attributes are added by
            // InjectExtractedReferencesAsync.
            var userAddedAttributes = ruleAttributes.Where(ra => ra.Type == RuleAttributeType.UserAdded).ToList();

             if(userAddedAttributes.Count == 0)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting User Added attributes since there is none.");
                return sourceCode;  
            }
             _logger.LogTraceIfDebugBuild("Injecting User Added attributes to metadata Keyword");

            // The list is joined with ", ", so (author, x) and (tag, y) give "author x, tag y".
            var attributesString = "";

            userAddedAttributes.ForEach(attr => {
                
                attributesString = $"{attributesString}{attr.Name} {attr.Value}";

                // A separator is added after each attribute except the one equal to the list's
                // last item.
                if(!userAddedAttributes.Last().Equals(attr))
                {
                    attributesString += ", ";
                } 

            });



            var regex = GetOrAddCompiledRegex(MetadataAttributePattern);
            var match = regex.Match(sourceCode);

            if (match.Success)
            {
                
                // The matched metadata text loses its trailing whitespace and semicolon, then gets
                // the new entries and a semicolon, so "metadata: a b;" becomes "metadata: a b,
                // author x, tag y;". The count of 1 limits the change to the first match.
                return regex.Replace(sourceCode,  $"{match.Value.Trim().TrimEnd(';')}, {attributesString};"  , 1);

            }


            // With no metadata keyword, a new one holding only these entries goes in at the end of
            // the rule.
            var metadataString = $"metadata: {attributesString};";

            var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
            return regexEndofRule.Replace(sourceCode, $"; {metadataString})");


        }

        /// <summary>
        /// Adds the rule's database id as a metadata entry, either onto the first metadata keyword
        /// or in a new one.
        /// </summary>
        internal async Task<string> InjectRuleIdAsync(bool applyTransformation, string sourceCode, long ruleId)
        {
            _logger.LogTraceIfDebugBuild("Running InjectRuleIdAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleId: {id}", applyTransformation, sourceCode, ruleId);
            

            if (!applyTransformation)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule ID since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            // An id of 0 is treated as no id, and nothing is injected.
            if (ruleId == 0)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule ID since ruleId is 0");
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Injecting Rule ID to metadata Keyword");

            var regex = GetOrAddCompiledRegex(MetadataAttributePattern);
            var match = regex.Match(sourceCode);

            if (match.Success)
            {

                // For id 42, "metadata: a b;" becomes "metadata: a b, BrameRixRuleID 42;".
                return regex.Replace(sourceCode, $"{match.Value.Trim().TrimEnd(';')}, BrameRixRuleID {ruleId};", 1);

            }


            var metadataString = $"metadata: BrameRixRuleID {ruleId};";

            var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
            return regexEndofRule.Replace(sourceCode, $"; {metadataString})");

        }

         /// <summary>
         /// Adds the URL as a metadata entry, in the same way InjectRuleIdAsync adds the id.
         /// </summary>
         internal async Task<string> InjectRuleUrlAsync(bool applyTransformation, string sourceCode, string url)
        {
            _logger.LogTraceIfDebugBuild("Running InjectRuleUrlAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , url: {url}", applyTransformation, sourceCode, url);
            

            if (!applyTransformation)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule URL since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            // Null, empty and whitespace-only URLs are all skipped.
            if (string.IsNullOrWhiteSpace(url))
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule URL since url is null");
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Injecting Rule URL to metadata Keyword");

            var regex = GetOrAddCompiledRegex(MetadataAttributePattern);
            var match = regex.Match(sourceCode);

            if (match.Success)
            {

                return regex.Replace(sourceCode, $"{match.Value.Trim().TrimEnd(';')}, BrameRixRuleURL {url};", 1);

            }


            var metadataString = $"metadata: BrameRixRuleURL {url};";

            var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
            return regexEndofRule.Replace(sourceCode, $"; {metadataString})");

        }

        /// <summary>
        /// Adds the category name as a metadata entry, extending the first metadata keyword or
        /// making a new one.
        /// </summary>
        internal async Task<string> InjectRuleCategoryAsync(bool applyTransformation, string sourceCode, string categoryName)
        {
            _logger.LogTraceIfDebugBuild("Running InjectRuleCategoryAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , categoryName: {cat}", applyTransformation, sourceCode, categoryName);
            

            if (!applyTransformation)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            // A blank or null category name leaves the rule unchanged.
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since categoryName is null");
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Injecting Rule Category to metadata Keyword");

            var regex = GetOrAddCompiledRegex(MetadataAttributePattern);
            var match = regex.Match(sourceCode);

            if (match.Success)
            {

                return regex.Replace(sourceCode, $"{match.Value.Trim().TrimEnd(';')}, BrameRixRuleCategory {categoryName};", 1);

            }


            var metadataString = $"metadata: BrameRixRuleCategory {categoryName};";

            var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
            return regexEndofRule.Replace(sourceCode, $"; {metadataString})");


        }


        /// <summary>
        /// Adds the RuleRefrence attributes to the metadata keyword, using the same joining and
        /// placement as InjectUserAddedAttributesAsync.
        /// </summary>
        internal async Task<string> InjectExtractedReferencesAsync(bool applyTransformation, string sourceCode, ICollection<RuleAttribute> ruleAttributes)
        {
            _logger.LogTraceIfDebugBuild("Running InjectExtractedReferencesAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , ruleAttributes: {attrs}", applyTransformation, sourceCode, ruleAttributes);
            

            if (!applyTransformation)
            {

                _logger.LogTraceIfDebugBuild("Skipping Injecting Rule Category since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            if(ruleAttributes == null)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Extracted References since ruleAttributes is null");
                return sourceCode;
            }


            // Only attributes of type RuleRefrence are taken; an empty result leaves the rule as
            // it is.
            var extractedReferences = ruleAttributes.Where(ra => ra.Type == RuleAttributeType.RuleRefrence).ToList();

             if(extractedReferences.Count == 0)
            {
                _logger.LogTraceIfDebugBuild("Skipping Injecting Extracted References since there is none.");
                return sourceCode;  
            }
             _logger.LogTraceIfDebugBuild("Injecting Extracted References attributes to metadata Keyword");

            var attributesString = "";

            // Entries are joined as "name value" with ", " between them and nothing after the last
            // one.
            extractedReferences.ForEach(attr => {
                
                attributesString = $"{attributesString}{attr.Name} {attr.Value}";

                if(!extractedReferences.Last().Equals(attr))
                {
                    attributesString += ", ";
                } 

            });



            var regex = GetOrAddCompiledRegex(MetadataAttributePattern);
            var match = regex.Match(sourceCode);

            if (match.Success)
            {
                
                return regex.Replace(sourceCode,  $"{match.Value.Trim().TrimEnd(';')}, {attributesString};"  , 1);

            }


            var metadataString = $"metadata: {attributesString};";

            var regexEndofRule = GetOrAddCompiledRegex(EndOfRulePattern);
            return regexEndofRule.Replace(sourceCode, $"; {metadataString})");

        }

        /// <summary>
        /// Replaces $EXTERNAL_NET with any, only inside the rule header that the pattern below
        /// matches.
        /// </summary>
        internal async Task<string> TransformExternalNetToAnyAsync(bool applyTransformation, string sourceCode)
        {
            _logger.LogTraceIfDebugBuild("Running TransformExternalNetToAnyAsync with applyTransformation: {applyTransformation}, sourceCode: {code}", applyTransformation ,sourceCode);
            

            if (!applyTransformation)
            {

                _logger.LogTraceIfDebugBuild("Skipping Transforming $EXTERNAL_NET to Any since applyTransformation is set to: {applyTransformation}", applyTransformation);
                return sourceCode;
            }

            _logger.LogTraceIfDebugBuild("Transforming $EXTERNAL_NET to Any");

         
            // Anchored at the start, the pattern matches action, protocol, source network, source
            // port, direction, destination network, destination port and the whitespace that
            // follows. The rule options are not part of the match.
            var regex = GetOrAddCompiledRegex(@"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>[^\s]+)\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+");
            var match = regex.Match(sourceCode);
        
            if (match.Success)
            {
                // Only the matched header is rewritten: "alert tcp $EXTERNAL_NET any -> $HOME_NET
                // 80 (" becomes "alert tcp any any -> $HOME_NET 80 (". Every occurrence inside the
                // header is replaced, port fields included.
                return sourceCode.Replace(match.Value, match.Value.Replace("$EXTERNAL_NET", "any"));
            }

            // If the header does not match, for example an unlisted action, the text comes back
            // unchanged.
            _logger.LogTraceIfDebugBuild("Failed to Transform $EXTERNAL_NET to Any since regex matching failed with rule: {code}", sourceCode);
            return sourceCode;

        }

        /// <summary>
        /// Checks whether other rows with the same SignatureId are enabled. Data is true when at
        /// least one is; Success is false only when an exception occurs.
        /// </summary>
        private async Task<ServiceResponse<bool>> IsRuleHavingOtherRevisionsEnabled(long ruleId, IDSRule rule)
        {
            
            try
            {
                 _logger.LogDebug("Running IsRuleHavingOtherRevisionsEnabled");


                // A ruleId of 0 stands for a rule not yet saved, so no row is excluded. Otherwise
                // the rule's own row is left out. AsNoTracking keeps these rows out of the change
                // tracker.
                var otherRevisionsEnabled = await _dbcontext.IDSRules.AsNoTracking()
                    .Where(r => ruleId == 0 || r.Id != ruleId)
                    .Where(r => r.SignatureId == rule.SignatureId)
                    .Where(r => r.Status == SignatureStatus.Enabled).ToListAsync();

                if (otherRevisionsEnabled.Count > 0)
                {
                    var logMessage = "";
                    if(ruleId == 0)
                    {
                     // The message lists the SignatureRev of each enabled revision, joined by
                     // commas.
                     logMessage = $"New Rule with SID: {rule.SignatureId} have the following Revisions Enabled: {string.Join(",", otherRevisionsEnabled.Select(x => x.SignatureRev))}";
                    }
                    else 
                    {

                     logMessage = $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have the following Other Revisions Enabled: {string.Join(",", otherRevisionsEnabled.Select(x => x.SignatureRev))}";
                    }

                    _logger.LogDebug(logMessage);
                       
                    // Success true with data true means the query ran and found enabled revisions;
                    // callers must read Data, not Success, to tell the two results apart.
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, logMessage, true);

                }

                _logger.LogDebug("Rules with Id: {Id} and SID: {Sid} have no Other Revisions Enabled",ruleId,rule.SignatureId);
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have no Other Revisions Enabled", false);


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in IsRuleHavingOtherRevisionsEnabled: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(success:false, statusCode:ResponseStatus.BackendError, description:"Unexpected error encountered while running IsRuleHavingOtherRevisionsEnabled.");

            }
        }


        /// <summary>
        /// Checks that every $variable in a rule's network section is in definedVariables. The
        /// names that are missing come back in Data.
        /// </summary>
        private async Task<ServiceResponse<ICollection<string>>> IsRuleVariablesDefinedInList(string ruleNetworkSection, ICollection<string> definedVariables)
        {
            try
            {

                // Each $ plus the following run of characters other than whitespace, commas and
                // brackets is one variable, so "[$HOME_NET,!$DNS_SERVERS]" gives $HOME_NET and
                // $DNS_SERVERS.
                var varMatches = Regex.Matches(ruleNetworkSection, @"(\$[^\s,\[\]]+)");
                // The $ is removed before comparing, so definedVariables must hold bare names such
                // as HOME_NET. Duplicate names are collapsed.
                var varMatchesList = varMatches.Select(v => v.Value.Replace("$","")).Distinct().ToList();
                var varMatchesListFound = varMatchesList.Where(x => definedVariables.Contains(x)).Distinct().ToList();
                var varMatchesListNotFound = varMatchesList.Where(x => !varMatchesListFound.Contains(x)).Distinct().ToList();

                // A section with no variables has zero matches and zero found, so it passes.
                if(varMatchesListFound.Count != varMatchesList.Count)
                {
                    _logger.LogTraceIfDebugBuild("The following rule variables where not found in defined rules variables list {val}.", string.Join(",", varMatchesListNotFound.Select(x=> x)));
                    // A failure carries NotFound status and the list of missing names, separated
                    // by commas in the description.
                    return new ServiceResponse<ICollection<string>>(success: false, statusCode: ResponseStatus.NotFound, description: $"The following rule variables where not found in defined rules variables list {string.Join(",", varMatchesListNotFound.Select(x=> x))}.", data: varMatchesListNotFound);

                }

                return new ServiceResponse<ICollection<string>>(success: true, statusCode: ResponseStatus.Ok);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in IsRuleVariablesDefinedInList: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<string>>(success:false, statusCode:ResponseStatus.BackendError, description:"Unexpected error encountered while extracting rule variables.");

            }

        }

        
        // Helper: get or add a compiled regex to the cache
        private static Regex GetOrAddCompiledRegex(string pattern)
        {
            // Regexes are cached by exact pattern text in the static _regexCache, so each pattern
            // is compiled once and then reused. Under a race, GetOrAdd can run the factory more
            // than once but keeps only one instance.
            return _regexCache.GetOrAdd(pattern, pat => new Regex(pat, RegexOptions.Compiled));
        }

        //Delete category
        public async Task<ServiceResponse<bool>> DeleteCategoryAsync(CategoryInputDto input)
        {
            // Deletes a category while keeping its rules: each rule's Category reference is
            // cleared first, and one SaveChangesAsync call then writes those updates and the
            // delete together.
            try
            {
                _logger.LogDebug("Running DeleteCategoryAsync Id: {Id}",input.Id);

               // FindAsync looks up by primary key; if there is no match, the method returns
               // NotFound and changes nothing.
               var category = await _dbcontext.Categories.FindAsync(input.Id);
                if (category == null)
                {
                    _logger.LogWarning("Category with Id: {Id} not found",input.Id);
                    return new ServiceResponse<bool>(success:false, statusCode:ResponseStatus.NotFound, description:$"Category with Id: {input.Id} not found");
                }


                _logger.LogDebug("Category found with Name: {Iame}", category.Name);

                 //remove category from rules (not delete the rules)

                _logger.LogDebug("update the rules that was under this category: {Name} to have to category set", category.Name);

                    // The loop loads every rule in this category. For each, it sets Category to
                    // null and marks the reference as modified, so the save clears the link in the
                    // stored row. Nothing is written until SaveChangesAsync.
                    await _dbcontext.IDSRules.Where(r => r.Category.Id == category.Id).ForEachAsync(r => {
                        _dbcontext.Attach(r);
                        r.Category = null;
                        _dbcontext.Entry(r).Reference(x => x.Category).IsModified = true;
                    });


                _logger.LogDebug("Deleting category: {Name} and saving changes to database", category.Name);
               
                // The category is marked for removal only after its rules have been detached from
                // it, and the single save below commits both.
                _dbcontext.Remove(category);
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting DeleteCategoryAsync successfully");
                
                return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);

            }
            catch (Exception ex)
            {
                // Any failure, including a null input, becomes a BackendError response and is not
                // thrown to the caller.
                _logger.LogError("Error in DeleteCategoryAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(success:false, statusCode:ResponseStatus.BackendError, description:"Unexpected error encountered while deleting category.");
            }
        }

    }
}
