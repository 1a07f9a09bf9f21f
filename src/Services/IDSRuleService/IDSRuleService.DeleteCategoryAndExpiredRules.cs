/*
 * Provides two maintenance operations on IDS rule revisions, each writing RuleChange history rows
 * that share one correlation id per call. Deleting a category first builds a history row for every
 * revision in it, holding the category name as the old value. It then passes those rows and an
 * update callback to InsertHistoryThenUpdateRulesAsync; the callback clears CategoryId in bulk and
 * removes the category. The expired-rule purge repeatedly fetches up to 1000 expired revisions,
 * bulk-deletes them and saves one history row per revision carrying its source code. Both methods
 * log any exception and turn it into a BackendError response instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        public async Task<ServiceResponse<bool>> DeleteCategoryAsync(CategoryInputDto input, string changedBy)
        {
            try
            {
                _logger.LogDebug("Running DeleteCategoryAsync Id: {Id}", input.Id);

                var category = await _dbcontext.Categories
                    .FindAsync(input.Id);
                if (category is null)
                {
                    _logger.LogWarning("Category with Id: {Id} not found", input.Id);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Category with Id: {input.Id} not found");
                }

                _logger.LogDebug("Category found with Name: {Name}", category.Name);
                var categoryId = category.Id;
                var categoryName = category.Name;


                // This query is not run here; it is reused for the history projection and for the
                // bulk update, so both apply the same filter.
                var rulesInCategory = _dbcontext.IDSRules
                    .Where(r => r.CategoryId == categoryId);

                _logger.LogDebug("Preparing the rule change logs...");
                // One version-7 GUID tags every history row of this deletion, so the rows can be
                // grouped as one change.
                var correlationId = Guid.CreateVersion7();
                var now = _dateTimeProvider.UtcNow;
                // The history rows must be read before the update, because once CategoryId is
                // cleared no revision matches and the old category would be unrecoverable. If no
                // rules use the category, the list is empty and the category is still deleted.
                var ruleChanges = await rulesInCategory.Select(r => new RuleChange
                {
                    SignatureId = r.SignatureId,
                    ChangesCorrelationId = correlationId,
                    SignatureRev = r.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Category,
                    OldValue = categoryName,
                    NewValue = null,
                    CreatedBy = changedBy,
                    CreatedAt = now
                }).ToListAsync();

                _logger.LogDebug("Taking category: {Name} out of {Count} rule revisions and deleting it", categoryName, ruleChanges.Count);
                await InsertHistoryThenUpdateRulesAsync(
                    ruleChangeLogs: ruleChanges,
                    updateRulesAsync: async _ =>
                    {
                        // This runs one UPDATE in the database without the change tracker. The
                        // cast gives SetProperty the nullable column type it needs for null.
                        await rulesInCategory.ExecuteUpdateAsync(s => s.SetProperty(r => r.CategoryId, (long?)null));
                        // The category is removed only after every reference to it has been
                        // cleared.
                        _dbcontext.Categories.Remove(category);
                        await _dbcontext.SaveChangesAsync();
                    }
                );

                _logger.LogDebug("Exiting DeleteCategoryAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in DeleteCategoryAsync: {Msg}", e.Message);
                // The full exception text goes only to debug output, while the caller gets a
                // generic message.
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting category.");
            }
        }
        public async Task<ServiceResponse<bool>> DeleteExpiredRulesAsync(int expiredSinceDays)
        {
            try
            {
                // With 30 days, the cutoff is UtcNow minus 30 days, and a revision updated exactly
                // at the cutoff still qualifies because the test is <=.
                var cutoff = _dateTimeProvider.UtcNow.AddDays(-expiredSinceDays);
                _logger.LogInformation("Deleting IDS rule revisions expired for more than {Days} days (expired before {Cutoff})", expiredSinceDays, cutoff);

                var correlationId = Guid.CreateVersion7();
                var totalDeleted = 0;

                // Each pass deletes what it fetched, so the next query returns the following rows.
                // For example, 2500 matches give batches of 1000, 1000 and 500, then an empty read
                // ends the loop.
                while (true)
                {
                    // Ordering by Id makes Take pick a stable set, and projecting four columns
                    // avoids tracking full entities.
                    var batch = await _dbcontext.IDSRules
                        .Where(r => r.Status == SignatureStatus.Expired && r.UpdatedAt <= cutoff)
                        .OrderBy(r => r.Id)
                        .Select(r => new { r.Id, r.SignatureId, r.SignatureRev, r.SignatureSourceCode })
                        .Take(ExpiredRulesDeletionBatchSize)
                        .ToListAsync();
                    if (batch.Count == 0) break;

                    var now = _dateTimeProvider.UtcNow;
                    // The purge has no acting user, so the rows name the cleanup itself.
                    var ruleChanges = batch.Select(r => new RuleChange
                    {
                        SignatureId = r.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = r.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionDeleted,
                        ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                        OldValue = r.SignatureSourceCode,
                        NewValue = null,
                        CreatedBy = ExpiredRulesDeletionChangedBy,
                        CreatedAt = now
                    }).ToList();
                    var batchIds = batch.Select(r => r.Id).ToList();

                    // ExecuteDeleteAsync runs immediately as its own statement, in the same
                    // transaction as the SaveChangesAsync below. It returns the number of rows actually removed.
                    using var transaction = await _dbcontext.Database.BeginTransactionAsync();
                    var deletedThisBatch = await _dbcontext.IDSRules
                        .Where(r => batchIds.Contains(r.Id))
                        .ExecuteDeleteAsync();

                    await _dbcontext.RuleChanges.AddRangeAsync(ruleChanges);
                    await _dbcontext.SaveChangesAsync();
                    await transaction.CommitAsync();

                    // The total counts deleted rows, not the batch size, since rows removed
                    // between the read and the delete are not counted.
                    totalDeleted += deletedThisBatch;
                    _logger.LogDebug("Deleted a batch of {BatchCount} expired rule revisions ({Total} so far)", deletedThisBatch, totalDeleted);
                }

                _logger.LogInformation("Deleted {Count} IDS rule revisions that expired more than {Days} days ago", totalDeleted, expiredSinceDays);
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in DeleteExpiredRulesAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting expired IDS Rules.");
            }
        }
    }
}
