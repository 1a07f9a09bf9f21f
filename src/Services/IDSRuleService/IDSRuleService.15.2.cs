/*
 * Returns the change history of one IDS rule, found by its signature ID, as batches of individual
 * changes grouped by correlation ID. The method checks the license tier, confirms the rule exists,
 * and loads every change row for that SID grouped into batches. It then filters, sorts and pages
 * those batches in memory. Each returned batch gets a number based on its place in the full
 * filtered list, so numbering stays consistent across pages. Exceptions are caught and returned as
 * a backend-error response instead of being thrown.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.AspNetCore.Mvc;
using System.Data;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Page is 1-based, because the offset is computed as (page - 1) * pageSize. Each nullable
        /// filter, and an empty createdBy, is skipped when it has no value. The response echoes the
        /// filters and the ordering actually applied.
        /// </summary>
        public async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(
            long sid,
            RuleChangeType? ruleChangeType,
            RuleChangedItem? ruleChangedItem,
            string? createdBy,
            DateTime? createdAtFrom,
            DateTime? createdAtTo,
            string orderBy,
            bool descendingOrder,
            int page,
            int pageSize)
        {
            try
            {
                _logger.LogDebug("Running GetIDSRuleChangesHistoryAsync with SID: {SID}, RuleChangeType: {RuleChangeType}, RuleChangedItem: {RuleChangedItem}, CreatedBy: {CreatedBy}, CreatedAtFrom: {CreatedAtFrom}, CreatedAtTo: {CreatedAtTo}, OrderBy: {OrderBy}, Descending Order?: {OrderDirection}, Page: {Page}, PageSize: {PageSize}", sid, ruleChangeType, ruleChangedItem, createdBy, createdAtFrom, createdAtTo, orderBy, descendingOrder, page, pageSize);

                // The license check comes before any database access, so an unlicensed call
                // returns InvalidLicense without querying anything.
                if (!_licenseService.IsProfessionalOrEnterpriseLicense())
                {
                    _logger.LogError("IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://licensing.example/#pricing or contact support@licensing.example for help.");

                    return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                        false,
                        ResponseStatus.InvalidLicense,
                        $"IDS Rule Changes History is only available in Professional and Enterprise licenses, to upgrade you license, please visit https://licensing.example/#pricing or contact support@licensing.example for help.");
                }

                // The rule is loaded only to confirm it exists. AsNoTracking fits because nothing
                // is modified.
                var rule = await _dbcontext.IDSRules
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.SignatureId == sid);

                if (rule is null)
                {
                    _logger.LogDebug("SID: {SID} not found in the system", sid);
                    return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.NotFound, $"SID: {sid} not found.");
                }

                // A batch's CreatedBy and CreatedAt are taken from the first row of its group.
                // ToListAsync materializes every batch for the SID, so all later filters, sorting
                // and paging run in memory rather than in the database.
                var allChanges = await _dbcontext.RuleChanges
                    .AsNoTracking()
                    .Where(rc => rc.SignatureId == sid)
                    .GroupBy(rc => rc.ChangesCorrelationId)
                    .Select(g => new
                    {
                        ChangesCorrelationId = g.Key,
                        CreatedBy = g.First().CreatedBy,
                        CreatedAt = g.First().CreatedAt,
                        Changes = g.ToList()
                    })
                    .ToListAsync();

                if (ruleChangeType.HasValue)
                {
                    _logger.LogDebug("Setting RuleChangeType to: {RuleChangeType}", ruleChangeType);
                    // A batch is kept when any one of its changes matches the type. The kept batch
                    // still carries all of its changes, including ones of other types.
                    allChanges = allChanges.Where(rcg => rcg.Changes.Any(rc => rc.RuleChangeType == ruleChangeType)).ToList();
                }

                if (ruleChangedItem.HasValue)
                {
                    _logger.LogDebug("Setting RuleChangedItem to: {RuleChangedItem}", ruleChangedItem);
                    allChanges = allChanges.Where(rcg => rcg.Changes.Any(rc => rc.RuleChangedItem == ruleChangedItem)).ToList();
                }

                if (!string.IsNullOrEmpty(createdBy))
                {
                    _logger.LogDebug("Setting CreatedBy to: {CreatedBy}", createdBy);
                    // This is an exact string comparison against the batch author, so differences
                    // in case do not match.
                    allChanges = allChanges.Where(rcg => rcg.CreatedBy == createdBy).ToList();
                }

                if (createdAtFrom.HasValue)
                {
                    _logger.LogDebug("Setting CreatedAtFrom to: {CreatedAtFrom}", createdAtFrom);
                    // Both sides are reduced to their date, so the time of day is ignored. For
                    // example, a From value late on a given day still includes a batch created
                    // early that same day.
                    allChanges = allChanges.Where(rcg => rcg.CreatedAt.Date >= createdAtFrom.Value.Date).ToList();
                }

                if (createdAtTo.HasValue)
                {
                    _logger.LogDebug("Setting CreatedAtTo to: {CreatedAtTo}", createdAtTo);
                    allChanges = allChanges.Where(rcg => rcg.CreatedAt.Date <= createdAtTo.Value.Date).ToList();
                }

                if (!string.IsNullOrEmpty(orderBy))
                {
                    _logger.LogDebug("Setting OrderBy to: {OrderBy}, descendingOrder: {Dir}", orderBy, descendingOrder);

                    // The sort key is matched case-insensitively, so "CreatedAt" and "createdat"
                    // select the same ordering.
                    if (orderBy.ToLower() == "createdat")
                    {
                        _logger.LogDebug("Ordering by CreatedAt");
                        if (!descendingOrder)
                            allChanges = allChanges.OrderBy(rcg => rcg.CreatedAt).ToList();
                        else
                            allChanges = allChanges.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                    }
                    else if (orderBy.ToLower() == "createdby")
                    {
                        _logger.LogDebug("Ordering by CreatedBy");
                        if (!descendingOrder)
                            allChanges = allChanges.OrderBy(rcg => rcg.CreatedBy).ToList();
                        else
                            allChanges = allChanges.OrderByDescending(rcg => rcg.CreatedBy).ToList();
                    }
                    else
                    {
                        // An unrecognised key falls back to newest-first by CreatedAt.
                        _logger.LogDebug("Unknown OrderBy value used when ordering IDS Rules changes history: {OrderBy}, by default, OrderBy CreatedAt Desc", orderBy);
                        allChanges = allChanges.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                        // This is forced to true so that the batch numbering and the echoed
                        // DescendingOrder match the order actually applied. The unrecognised
                        // orderBy string is still echoed unchanged.
                        descendingOrder = true;
                    }
                }
                else
                {
                    _logger.LogDebug("By default, OrderBy CreatedAt Desc");
                    // With no key given, the echoed OrderBy is set explicitly to the default that
                    // was applied.
                    orderBy = "CreatedAt";
                    allChanges = allChanges.OrderByDescending(rcg => rcg.CreatedAt).ToList();
                    descendingOrder = true;
                }

                var totalChanges = allChanges.Count;
                // With pageSize 10, page 3 skips 20 batches and takes up to the next 10.
                var paginatedChanges = allChanges.Skip((page - 1) * pageSize).Take(pageSize).ToList();

                // Numbering counts from 1 along the ascending order. Example with 25 batches,
                // pageSize 10, page 2: descending gives a start of 15, so the batches are numbered
                // 15 down to 6; ascending gives a start of 10, so they are numbered 11 to 20.
                var globalIndexStart = descendingOrder
                    ? totalChanges - (page - 1) * pageSize
                    : (page - 1) * pageSize;

                _logger.LogDebug("Exiting GetIDSRuleChangesHistoryAsync successfully");

                // TotalPages rounds up. For example, 25 batches at 10 per page gives 3 pages, and
                // 0 batches gives 0 pages.
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                    true,
                    ResponseStatus.Ok,
                    new IdsRuleChangesHistoryOutputDto
                    {
                        SignatureId = sid,
                        TotalChanges = totalChanges,
                        ChangesPerPage = pageSize,
                        TotalPages = (int)Math.Ceiling(totalChanges / (double)pageSize),
                        CurrentPage = page,
                        RuleChangeTypeFilter = ruleChangeType,
                        RuleChangedItemFilter = ruleChangedItem,
                        CreatedByFilter = createdBy,
                        CreatedAtFromFilter = createdAtFrom,
                        CreatedAtToFilter = createdAtTo,
                        OrderBy = orderBy,
                        DescendingOrder = descendingOrder,
                        GroupedRuleChanges = paginatedChanges.Select((cg, i) => new GroupedRuleChangesOutputDto
                        {
                            ChangeBatchId = descendingOrder ? globalIndexStart - i : globalIndexStart + i + 1,
                            ChangesCorrelationId = cg.ChangesCorrelationId,
                            CreatedBy = cg.CreatedBy,
                            CreatedAt = cg.CreatedAt,
                            Changes = cg.Changes
                        }).ToList()
                    });
            }
            catch (Exception ex)
            {
                // Only the exception message goes to the error log, while the full exception text
                // is written at debug level. The caller receives a generic message.
                _logger.LogError("Error in GetIDSRuleChangesHistoryAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving IDS Rule Changes History.");
            }
        }
    }
}
