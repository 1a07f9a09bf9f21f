/*
 * Deletes the rules picked either by a search or by an explicit list, and writes one RuleChange
 * audit row for each deleted revision. All rows from one call share a correlation id. The search
 * query comes from GetIdsRulesSearchQuery. It is read once to capture each revision's fields, and
 * then the same query drives a bulk delete. The audit rows are added through the context and saved
 * only after the delete has run.
 */
using System.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService
{
    public async Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy)
    {
        _logger.LogDebug("Running DeleteRuleAsync with ApplyActionOnAllSearchResults: {OnAllResults}",
            input.ApplyActionOnAllSearchResults);
        try
        {
            // Details are left out because only three scalar columns are read below. A failed
            // query result is handed back with its own status and error summary.
            var query = await GetIdsRulesSearchQuery(
                trackEntities: false,
                applyActionOnAllSearchResults: input.ApplyActionOnAllSearchResults,
                searchParameters: input.SearchParameters,
                rules: input.Rules,
                includeCategories: false,
                includeRuleAttributes: false,
                includeRuleSources: false,
                includeRuleDeploymentTemplate: false);
            if (!query.Success)
                return new ServiceResponse<bool>(query.Success, query.StatusCode, query.ErrorSummary);

            _logger.LogDebug("Preparing the rule change logs...");
            await using var transaction = await _dbcontext.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            var correlationId = Guid.CreateVersion7();
            var now = _dateTimeProvider.UtcNow;
            // The rows must be read before deletion, because ExecuteDeleteAsync removes them
            // without returning them. Every log gets the same timestamp and correlation id. For
            // example, three matched revisions give three RuleChange rows with the same
            // CorrelationId.
            var logs = (await query.Data.Select(r =>
                        new
                        {
                            r.SignatureId,
                            r.SignatureRev,
                            r.SignatureSourceCode
                        })
                    .ToListAsync())
                .Select(r =>
                    new RuleChange
                    {
                        SignatureId = r.SignatureId,
                        SignatureRev = r.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionDeleted,
                        ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                        CreatedAt = now,
                        CreatedBy = changedBy,
                        OldValue = r.SignatureSourceCode,
                        ChangesCorrelationId = correlationId
                    })
                .ToList();

            _logger.LogDebug("Deleting rules...");
            // This runs as one SQL DELETE built from the same query and bypasses the change
            // tracker, so the audit rows below are not part of that statement.
            await query.Data.ExecuteDeleteAsync();

            _logger.LogDebug("Inserting the rule change logs...");
            // When nothing matched, SaveChangesAsync is skipped and the method still returns
            // success.
            if (logs.Count != 0)
            {
                await _dbcontext.RuleChanges.AddRangeAsync(logs);
                await _dbcontext.SaveChangesAsync();
            }

            await transaction.CommitAsync();

            _logger.LogDebug("Exiting DeleteRuleAsync successfully");
            return new ServiceResponse<bool>(success: true, statusCode: ResponseStatus.Ok, data: true);
        }
        catch (Exception ex)
        {
            // Any exception from the query, the delete or the insert becomes a BackendError with a
            // fixed message. The exception details go only to the logs.
            _logger.LogError(ex, "Error in DeleteRuleAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                errorSummary: "Unexpected error encountered while deleting Rule.");
        }
    }
}
