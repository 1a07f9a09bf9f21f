/*
 * Returns one page of a rule's change history, looked up by sid, together with the rule's current
 * content. The filters that are given narrow the rule's change rows. The rows are then bundled
 * into history entries by group id, author and timestamp, sorted by timestamp and paged. A second
 * count over the same filtered rows gives the total number of entries across all pages. An empty
 * page or a missing rule sets an error instead of data.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Cronos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Exceptions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Serilog;
using BrameRix.Mappers;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
    private async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetRuleChangesHistory(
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
        var response = new ServiceResponse<IdsRuleChangesHistoryOutputDto>();

        var query = _dbContext.IDSRuleChange.AsQueryable();

        query = query.Where(r => r.RuleSid == sid);
        // Null or empty filters are skipped, so only the sid condition always applies.
        if (ruleChangeType != null)
        {
            query = query.Where(c => c.ChangeType == ruleChangeType);
        }
        if (ruleChangedItem != null)
        {
            query = query.Where(c => c.Item == ruleChangedItem);
        }
        if (!string.IsNullOrEmpty(createdBy))
        {
            query = query.Where(c => c.CreatedBy == createdBy);
        }
        // Both date bounds are inclusive.
        if (createdAtFrom != null)
        {
            query = query.Where(c => c.CreatedAt >= createdAtFrom);
        }
        if (createdAtTo != null)
        {
            query = query.Where(c => c.CreatedAt <= createdAtTo);
        }

        // Each group becomes one history entry, and its changes are listed in Id order.
        var groupedQuery = query
            .GroupBy(r => new { r.GroupId, r.CreatedBy, r.CreatedAt })
            .Select(g => new
            {
                g.Key.GroupId,
                g.Key.CreatedBy,
                g.Key.CreatedAt,
                RuleChanges = g.OrderBy(x => x.Id).ToList()
            });
        // Only CreatedAt is used for sorting, so entries with equal timestamps have no set order
        // between them.
        groupedQuery = descendingOrder ? groupedQuery.OrderByDescending(g => g.CreatedAt) : groupedQuery.OrderBy(g => g.CreatedAt);

        // Pages start at 1: page 3 with pageSize 20 skips 40 entries and takes the next 20.
        groupedQuery = groupedQuery.Skip((page - 1) * pageSize).Take(pageSize);
        var ruleChangeGroups = await groupedQuery.ToListAsync();

        // A page past the last entry ends up here as well, reporting an error rather than an empty
        // list.
        if (ruleChangeGroups == null || ruleChangeGroups.Count == 0)
        {
            response.HasError = true;
            response.ErrorMessage = "No rule changes were found";

            return response;
        }

        string rulesContent = "";

        var idsRule = await _dbContext.IDSRule.FirstOrDefaultAsync(r => r.Sid == sid);

        if (idsRule == null)
        {
            response.HasError = true;
            response.ErrorMessage = "No rule with the provided sid was found";

            return response;
        }

        rulesContent = idsRule.Content;

        // This counts the groups in the filtered query without paging, so TotalMatches covers
        // every page.
        var totalGroups = await query.GroupBy(r => new { r.GroupId, r.CreatedBy, r.CreatedAt })
            .CountAsync();

        var historyLogs = ruleChangeGroups
            .Select(ruleChangesGroup => new IdsRuleChangeDto
            {
                CreatedBy = ruleChangesGroup.CreatedBy,
                CreatedAt = ruleChangesGroup.CreatedAt,
                RuleChanges = ruleChangesGroup.RuleChanges.Select(r => RuleChangeMapper.ToRuleChangeDto(r)).ToList()
            })
            .ToList();

        response.Data = new IdsRuleChangesHistoryOutputDto
        {
            HistoryLog = historyLogs,
            Content = rulesContent,
            TotalMatches = totalGroups
        };

        return response;
    }
}
