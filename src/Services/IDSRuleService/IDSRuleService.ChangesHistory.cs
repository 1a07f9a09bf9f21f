/*
 * Returns one detection rule's change history as numbered pages of edit sessions, where a session
 * is all the changes that share a ChangesCorrelationId. The method first checks the license tier
 * and then confirms that the rule exists, and each failure returns its own status. It then loads
 * every session for the rule from the database in one query. Filtering, sorting and paging all run
 * in memory on that list, and any exception becomes a BackendError response.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.LicenseService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService{

        /// <summary>
        /// GetIDSRuleChangesHistoryAsync
        /// Gets history changes on IDS rules
        /// Can filter by:
        ///     SID
        ///     ChangeType
        ///     ChangedItem
        ///     CreatedBy
        ///     CreatedFrom
        ///     CreatedTo
        /// </summary>
        public async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync
        (long sid,
        RuleChangeType? ruleChangeType,
        RuleChangedItem? ruleChangedItem,
        string? createdBy,
        DateTime? createdAtFrom,
        DateTime? createdAtTo,
        string? orderBy,
        bool descendingOrder,
        int page,
        int pageSize){


            // The interpolated string fills in only the method name; the doubled braces become
            // literal {SID}-style placeholders, which the logger then fills from the arguments
            // that follow.
            _logger.LogDebug($"Running {nameof(GetIDSRuleChangesHistoryAsync)} with SID: {{SID}}, RuleChangeType: {{RuleChangeType}}, RuleChangedItem: {{RuleChangedItem}}, CreatedBy: {{CreatedBy}}, CreatedAtFrom: {{CreatedAtFrom}}, CreatedAtTo: {{CreatedAtTo}}, OrderBy: {{OrderBy}}, Descending Order?: {{OrderDirection}}, Page: {{Page}}, PageSize: {{PageSize}}", sid, ruleChangeType, ruleChangedItem, createdBy, createdAtFrom, createdAtTo, orderBy, descendingOrder, page, pageSize);

            try{

                // This gate runs before any database access, so a lower license tier never reaches
                // the queries.
                if(!_licenseService.IsProfessionalOrEnterpriseLicense()){

                    _logger.LogError($"IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://bramerix.example/#pricing or contact support@bramerix.example for help.");
                    return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.LicenseFeatureNotIncluded, "IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://bramerix.example/#pricing or contact support@bramerix.example for help.");
                }

                //before proceeding with get results, check that the sid exists
                IQueryable<IDSRule> rulesQuery = _dbcontext.IDSRules.AsNoTracking();

                // A missing rule returns NotFound. A rule that exists but has no changes still
                // goes on and returns Ok with TotalChanges of zero.
                var dbSidExistence = await rulesQuery.FirstOrDefaultAsync(r => r.SignatureId == sid);

                if(dbSidExistence == null){

                    _logger.LogDebug($"SID: {{SID}} not found in the system", sid);
                    return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.NotFound, $"SID: {sid} not found.");
                }

                //Base Query
                //Get by SID and grouped by ChangesCorrelationId, need to keep track of CreatedAt to ensure proper ordering by LINQ
                IQueryable<RuleChange> baseQuery = _dbcontext.RuleChanges.AsNoTracking();

                // Grouping by ChangesCorrelationId turns individual changes into edit sessions,
                // and each group becomes one numbered entry in the response.
                IQueryable<IGrouping<Guid, RuleChange>> query = baseQuery
                .Where(rc => rc.SignatureId == sid)
                .GroupBy(rc => rc.ChangesCorrelationId);

                // The query runs here. Every later filter, sort and page works on this in-memory
                // list holding all of the rule's sessions, and the session's author and time are
                // taken from its first change.
                var results = await query.Select(g => new {
                    ChangesCorrelationId = g.Key,
                    CreatedBy = g.First().CreatedBy,
                    CreatedAt = g.First().CreatedAt,
                    Changes =  g.ToList()
                }).ToListAsync();

                if(ruleChangeType != null){
                    _logger.LogDebug("Setting RuleChangeType to: {RuleChangeType}", ruleChangeType);
                    // Only the first change in each session is compared, so a session is kept or
                    // dropped as a whole based on that one change.
                    results = results.Where(rcg => rcg.Changes.First().ChangeType == ruleChangeType).ToList();
                }

                if(ruleChangedItem != null){
                    _logger.LogDebug("Setting RuleChangedItem to: {RuleChangedItem}", ruleChangedItem);
                    results = results.Where(rcg => rcg.Changes.First().ChangedItem == ruleChangedItem).ToList();
                }
                if(!string.IsNullOrEmpty(createdBy)){
                    _logger.LogDebug("Setting CreatedBy to: {CreatedBy}", createdBy);
                    // string.Equals is an exact, case-sensitive match, so "Admin" does not match
                    // "admin".
                    results = results.Where(rcg => rcg.CreatedBy.Equals(createdBy)).ToList();
                }

                if(createdAtFrom.HasValue){
                    _logger.LogDebug("Setting CreatedAtFrom to: {CreatedAtFrom}", createdAtFrom);
                    // Both date bounds are inclusive. For example, a From and To of the same
                    // instant keep only sessions created exactly then.
                    results = results.Where(rcg => rcg.CreatedAt >= createdAtFrom.Value).ToList();
                }

                if(createdAtTo.HasValue){
                    _logger.LogDebug("Setting CreatedAtTo to: {CreatedAtTo}", createdAtTo);
                    results = results.Where(rcg => rcg.CreatedAt <= createdAtTo.Value).ToList();
                }

                if(!string.IsNullOrEmpty(orderBy)){
                    _logger.LogDebug("Setting OrderBy to: {OrderBy}, descendingOrder: {Dir}", orderBy, descendingOrder);

                    // ToLower makes the key case-insensitive, so "CreatedAt" and "CREATEDAT" both
                    // select this branch.
                    if(orderBy.ToLower() == "createdat"){
                        _logger.LogDebug("Ordering by CreatedAt");
                        if(!descendingOrder)
                            results = results.OrderBy(rcg => rcg.CreatedAt).ToList();
                        else
                            results = results.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                    }
                    else if(orderBy.ToLower() == "createdby"){
                        _logger.LogDebug("Ordering by CreatedBy");
                        // Ties on the same author are broken by CreatedAt ascending in both
                        // directions, so each author's sessions are listed oldest first.
                        if(!descendingOrder)
                            results = results.OrderBy(rcg => rcg.CreatedBy).ThenBy(rcg => rcg.CreatedAt).ToList();
                        else
                            results = results.OrderByDescending(rcg => rcg.CreatedBy).ThenBy(rcg => rcg.CreatedAt).ToList();
                    }
                    else{ //Fallback for unexpected OrderBy values
                        // An unrecognised key sorts by CreatedAt descending whatever
                        // descendingOrder says, and the response still echoes the unrecognised
                        // value.
                        _logger.LogDebug("Unknown OrderBy value used when ordering IDS Rules changes history: {OrderBy}, by default, OrderBy CreatedAt Desc", orderBy);
                        results = results.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                        descendingOrder = true; //Setting for numbering and the response
                    }
                }
                else{
                    _logger.LogDebug("By default, OrderBy CreatedAt Desc");
                    // Overwriting orderBy makes the response report the default that was actually
                    // applied instead of null.
                    orderBy = "CreatedAt"; //Setting for the response
                    results = results.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                    descendingOrder = true; //Setting for numbering and the response
                }

                int totalChanges = results.Count;

                // Pages are 1-based. For example, page 3 with pageSize 10 skips 20 sessions and
                // takes up to 10.
                var pagedResults = results.Skip((page - 1) * pageSize).Take(pageSize).ToList();

                //Compute the global starting index for numbering
                int globalIndexStart = descendingOrder ? totalChanges - (page - 1) * pageSize : (page - 1) * pageSize;

                _logger.LogDebug($"Exiting {nameof(GetIDSRuleChangesHistoryAsync)} successfully");

                // Index numbers sessions across all pages, not within the page. For example, with
                // 25 sessions and pageSize 10 on page 2, descending order starts at 25 - 10 = 15
                // and numbers the page 15 down to 6, while ascending order starts at 10 and
                // numbers it 11 to 20. TotalPages is the ceiling of 25 / 10.0, which is 3.
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(true, ResponseStatus.Ok, new IdsRuleChangesHistoryOutputDto{
                    SignatureId = sid,
                    TotalChanges = totalChanges,
                    ChangesPerPage = pageSize,
                    TotalPages = (int)Math.Ceiling(totalChanges/(double)pageSize),
                    CurrentPage = page,
                    RuleChangeTypeFilter = ruleChangeType,
                    RuleChangedItemFilter = ruleChangedItem,
                    CreatedByFilter = createdBy,
                    CreatedAtFromFilter = createdAtFrom,
                    CreatedAtToFilter = createdAtTo,
                    OrderBy = orderBy,
                    DescendingOrder = descendingOrder,
                    GroupedRuleChanges = pagedResults.Select((rcg, index) => new GroupedRuleChangesOutputDto{
                        ChangesCorrelationId = rcg.ChangesCorrelationId,
                        SequentialGroupId = descendingOrder ? globalIndexStart - index : globalIndexStart + index + 1,
                        CreatedBy = rcg.CreatedBy,
                        CreatedAt = rcg.CreatedAt,
                        IndividualRuleChanges = rcg.Changes.Select(rc => new RuleChangeOutputDto
                        {
                            Id = rc.Id,
                            SignatureId = rc.SignatureId,
                            SignatureRev = rc.SignatureRev,
                            RuleChangeType = rc.ChangeType,
                            RuleChangedItem = rc.ChangedItem,
                            OldValue = rc.OldValue,
                            NewValue = rc.NewValue
                        }).ToList()
                    }).ToList()
                });

            }catch(Exception ex){

                // The error level records only the message and the debug level records the full
                // exception, while the caller gets a fixed text without exception details.
                _logger.LogError($"Error in {nameof(GetIDSRuleChangesHistoryAsync)}: {{Msg}}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving IDS Rule Changes History.");
            }
        }
    }
}
