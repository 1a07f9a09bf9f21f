using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Exceptions;
using BrameRix.Infrastructure.Configuration.AWS;
using BrameRix.Infrastructure.EntityExtractor;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Formats.Tar;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameRix.Services {
    public partial class IDSRuleService : IIDSRuleService {

        #region PRIVATE METHODS

        internal async Task<ServiceResponse<IQueryable<IDSRule>>> GetIdsRulesSearchQuery(
            bool trackEntities, bool applyActionOnAllSearchResults, GetIDSRulesInputDto? searchParameters,
            ICollection<IDSRuleInputDto> rules,
            bool includeCategories = true, bool includeRuleAttributes = true, bool includeRuleSources = true,
            bool includeRuleClusters = true) {

            IQueryable<IDSRule> query;
            // get query that will return all ids rule search results
            if (applyActionOnAllSearchResults) {
                if (searchParameters == null) {
                    _logger.LogDebug("No search parameters were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest,
                        "No search parameters were provided.");
                }

                _logger.LogDebug("getting all search results");
                var queryResult = await BuildIDSRulesSearchQueryAsync(trackEntities, searchParameters,
                    includeCategories: includeCategories, includeRuleAttributes: includeRuleAttributes,
                    includeRuleSources: includeRuleSources,
                    includeRuleClusters: includeRuleClusters);
                query = queryResult;
            }
            else {
                // only making changes to explicitly given ids rules
                if (rules == null || rules.Count == 0) {
                    _logger.LogDebug("No Rules were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest,
                        "No Rules were provided.");
                }

                _logger.LogDebug("getting selected rules");

                // get the ids of ids rules to apply the action on
                var idsOfIdsRulesToApplyActionOn = rules.Select(r => r.Id).ToList();

                query = _dbcontext.IDSRules.Where(i =>
                    idsOfIdsRulesToApplyActionOn.Contains(i.Id));

                // disable change tracking if no need to track entities
                // since we are here: haven't executed query yet, so we can disable change tracking or enable it before executing
                if (!trackEntities) {
                    query = query.AsNoTracking();
                }

                // include the relations if needed
                if (includeCategories) {
                    query = query.Include(r => r.Category);
                }

                if (includeRuleAttributes) {
                    query = query.Include(r => r.RuleAttributes);
                }

                if (includeRuleSources) {
                    query = query.Include(r => r.RuleSources);
                }

                if (includeRuleClusters) {
                    query = query.Include(r => r.Clusters);
                }
            }

            return new ServiceResponse<IQueryable<IDSRule>>(true, ResponseStatus.Ok, query);
        }

        #endregion

        // regex cache for regex used in processing new ids rules
        private static readonly ConcurrentDictionary<string, Regex> _regexCache = new();

        /// <summary>
        /// List of actions that are accepted as actions for ids rules
        /// </summary>
        private static readonly List<string> AcceptedRuleActions = new List<string> {
            "ResetToDefault",
            "alert",
            "drop",
            "pass",
            "reject",
            "rejectsrc",
            "rejectdst",
            "rejectboth",
        };
    }
}
