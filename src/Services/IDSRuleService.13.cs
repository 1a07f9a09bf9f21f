/*
 * Builds the change history of one detection rule for display. It first checks the license tier
 * and that the rule exists, then loads every change row for the signature ID and groups the rows
 * by correlation ID, so each group is one edit. It filters, sorts and pages those groups in
 * memory. The result is a response DTO that repeats the filters and order used and gives each
 * group a running display index. Any failure becomes a response status instead of a thrown
 * exception.
 */
using ICSharpCode.SharpZipLib.GZip;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Extensions;
using BrameRix.Infrastructure.Contexts.DbContexts;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Returns Ok with one page, InvalidLicense, NotFound or BackendError; page is treated as
    /// 1-based by the skip arithmetic further down.
    /// </summary>
    public async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(long sid, RuleChangeType? ruleChangeType, RuleChangedItem? ruleChangedItem,
			string? createdBy, DateTime? createdAtFrom, DateTime? createdAtTo, string? orderBy, bool descendingOrder, int page, int pageSize)
    {
        try
        {
            _logger.LogDebug("Running GetIDSRuleChangesHistoryAsync with SID: {SID}, RuleChangeType: {RuleChangeType}, " +
	                    "RuleChangedItem: {RuleChangedItem}, CreatedBy: {CreatedBy}, CreatedAtFrom: {CreatedAtFrom}, " +
	                    "CreatedAtTo: {CreatedAtTo}, OrderBy: {OrderBy}, Descending Order?: {OrderDirection}, Page: {Page}, PageSize: {PageSize}",
	                sid, ruleChangeType, ruleChangedItem, createdBy, createdAtFrom, createdAtTo, orderBy, descendingOrder, page, pageSize);

            // Only available in Professional and Enterprise licenses
			if (!_licenseService.IsProfessionalOrEnterpriseLicense())
			{
				_logger.LogError("IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://vendor.example/#pricing or contact support@vendor.example for help.");
				// The tier check runs before any database query, so a call on a lower tier never
				// reads the rule or change tables.
				return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.InvalidLicense,
					"IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://vendor.example/#pricing or contact support@vendor.example for help.");
			}

			// Find IDS Rule with sid
			var queryIDSRule = _dbcontext.IDSRules.AsNoTracking();
            var idsRule = await queryIDSRule.FirstOrDefaultAsync(r => r.SignatureId == sid);

            // A rule that exists but has no recorded changes is not an error: it gives an empty
            // page with TotalChanges 0 and TotalPages 0.
            if (idsRule is null) // not found
            {
	            _logger.LogDebug("SID: {SID} not found in the system", sid);
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                    false,
                    ResponseStatus.NotFound,
                    $"SID: {sid} not found.");
            }

			// Get Rule Change History for SID, group by ChangesCorrelationId
			var queryRuleChange = _dbcontext.RuleChanges.AsNoTracking();
			// All rows sharing a ChangesCorrelationId form one edit, and the group's author and
			// timestamp are taken from its first row. Everything after ToListAsync runs on this
			// in-memory list rather than in the database.
			var ruleChangesGrouped = await queryRuleChange.Where(rc => rc.SignatureId == sid)
				.GroupBy(rc => rc.ChangesCorrelationId)
				.Select(g => new
				{
					ChangesCorrelationId = g.Key,
					CreatedBy = g.First().CreatedBy,
					CreatedAt = g.First().CreatedAt,
					Changes = g.ToList()
				})
				.ToListAsync();


			// Apply filtering
			if (ruleChangeType.HasValue)
		    {
			    _logger.LogDebug("Setting RuleChangeType to: {RuleChangeType}", ruleChangeType);
			    // A group is kept whole if any one of its changes matches, so a returned group can
			    // still hold changes of other types.
			    ruleChangesGrouped =
				    ruleChangesGrouped.Where(rcg => rcg.Changes.Any(rc => rc.ChangeType == ruleChangeType)).ToList();
		    }

		    if (ruleChangedItem.HasValue)
		    {
			    _logger.LogDebug("Setting RuleChangedItem to: {RuleChangedItem}", ruleChangedItem);
				ruleChangesGrouped =
					ruleChangesGrouped.Where(rcg => rcg.Changes.Any(rc => rc.ChangedItem == ruleChangedItem)).ToList();
		    }

		    if (!string.IsNullOrEmpty(createdBy))
		    {
			    _logger.LogDebug("Setting CreatedBy to: {CreatedBy}", createdBy);
			    // Plain string equality against the group's author, so the case must match
			    // exactly.
			    ruleChangesGrouped = ruleChangesGrouped.Where(rcg => rcg.CreatedBy == createdBy).ToList();
		    }

		    if (createdAtFrom.HasValue)
		    {
			    _logger.LogDebug("Setting CreatedAtFrom to: {CreatedAtFrom}", createdAtFrom);
			    // Both date bounds are inclusive: with From and To set to the same instant, only
			    // groups created at exactly that instant remain.
			    ruleChangesGrouped = ruleChangesGrouped.Where(rcg => rcg.CreatedAt >= createdAtFrom.Value).ToList();
		    }

		    if (createdAtTo.HasValue)
		    {
			    _logger.LogDebug("Setting CreatedAtTo to: {CreatedAtTo}", createdAtTo);
			    ruleChangesGrouped = ruleChangesGrouped.Where(rcg => rcg.CreatedAt <= createdAtTo.Value).ToList();
		    }

		    // Apply sorting
		    if (!string.IsNullOrEmpty(orderBy))
		    {
				_logger.LogDebug("Setting OrderBy to: {OrderBy}, descendingOrder: {Dir}",
					orderBy, descendingOrder);
				// The column name is lowercased before comparing, so "CreatedAt", "createdat" and
				// "CREATEDAT" all choose this branch.
				if (orderBy.ToLower() == "createdat")
				{
					_logger.LogDebug("Ordering by CreatedAt");
					ruleChangesGrouped = !descendingOrder
						? ruleChangesGrouped.OrderBy(rcg => rcg.CreatedAt).ToList()
						: ruleChangesGrouped.OrderByDescending(rcg => rcg.CreatedAt).ToList();
				}
				else if (orderBy.ToLower() == "createdby")
				{
					_logger.LogDebug("Ordering by CreatedBy");
					ruleChangesGrouped = !descendingOrder
						? ruleChangesGrouped.OrderBy(rcg => rcg.CreatedBy).ToList()
						: ruleChangesGrouped.OrderByDescending(rcg => rcg.CreatedBy).ToList();
				}
				else
				{
					// Any other column name falls back to newest first, whatever descendingOrder
					// is set to.
					_logger.LogDebug("Unknown OrderBy value used when ordering IDS Rules changes history: {OrderBy}, by default, OrderBy CreatedAt Desc", orderBy);
					descendingOrder = true;
					ruleChangesGrouped = ruleChangesGrouped.OrderByDescending(rcg => rcg.CreatedAt).ToList();
				}
		    }
		    else // by default
		    {
				_logger.LogDebug("By default, OrderBy CreatedAt Desc");
			    // Set so that the DTO reports the order that was actually applied instead of an
			    // empty value.
			    orderBy = "CreatedAt";
			    descendingOrder = true;
			    ruleChangesGrouped = ruleChangesGrouped.OrderByDescending(rcg => rcg.CreatedAt).ToList();
		    }

		    // Calculate total rows
		    var totalRows = ruleChangesGrouped.Count;

		    // Apply pagination
		    var paginatedChanges = ruleChangesGrouped.Skip((page - 1) * pageSize).Take(pageSize).ToList();

		    // Calculate global index start for user friendly index count
		    int globalIndexStart = descendingOrder ? totalRows - (page - 1) * pageSize : (page - 1) * pageSize;
		    

		    // Display indexes count from globalIndexStart. Example: 25 groups, pageSize 10, page
		    // 2. Descending starts at 25 - 10 = 15 and numbers the groups 15 down to 6. Ascending
		    // starts at 10 and numbers them 11 to 20. TotalPages is the ceiling of 25 / 10, which
		    // is 3.
		    _logger.LogDebug("Exiting GetIDSRuleChangesHistoryAsync successfully");
			// Return the paginated list as a IdsRuleChangesHistoryOutputDto object.
			return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                true,
                ResponseStatus.Ok,
                new IdsRuleChangesHistoryOutputDto()
                {
                    SignatureId = sid,
                    TotalChanges = totalRows,
                    ChangesPerPage = pageSize,
                    TotalPages = (int)Math.Ceiling((double)totalRows / pageSize),
                    CurrentPage = page,
                    RuleChangeTypeFilter = ruleChangeType,
                    RuleChangedItemFilter = ruleChangedItem,
                    CreatedByFilter = createdBy,
                    CreatedAtFromFilter = createdAtFrom,
                    CreatedAtToFilter = createdAtTo,
                    OrderBy = orderBy,
                    DescendingOrder = descendingOrder,
					GroupedRuleChanges = paginatedChanges.Select((rcGroup, index) => new GroupedRuleChangesOutputDto()
					{
						GroupDisplayIndex = descendingOrder ? globalIndexStart - index : globalIndexStart + index + 1,
						GroupChangesCorrelationId = rcGroup.ChangesCorrelationId,
						GroupCreatedBy = rcGroup.CreatedBy,
						GroupCreatedAt = rcGroup.CreatedAt,
						RuleChanges = rcGroup.Changes.ConvertAll(rc => new RuleChangeOutputDto()
						{
							SignatureId = rc.SignatureId,
							RuleChangeType = rc.ChangeType,
							ChangedItem = rc.ChangedItem,
							PasserBy = rc.PasserBy,
							BeforeValue = rc.BeforeValue,
							AfterValue = rc.AfterValue,
							CreatedAt = rc.CreatedAt,
							CreatedBy = rc.CreatedBy
						})
					}).ToList()
				});
        }
        catch (Exception e)
        {
            // Only the exception message goes to the error log and the full exception with its
            // stack trace is logged at debug level. The caller gets a fixed message with no
            // exception details.
            _logger.LogError("Error in GetIDSRuleChangesHistoryAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving IDS Rule Changes History.");
        }
    }
}
