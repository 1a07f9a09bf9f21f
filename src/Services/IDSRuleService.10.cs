/*
 * Deletes IDS rules chosen either from an explicit list or from all results of a search, and
 * records one RuleChange entry per deleted rule. The same query from GetIdsRulesSearchQuery is
 * used twice: first it is read to build the change logs, then it is deleted in bulk. Any exception
 * becomes a BackendError response with a generic message.
 */
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Workers;
using BrameRix.Infrastructure.Workers.FileWriteWorker;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BrameRix.Helpers;
using BrameRix.Controllers.Responses;
using System.CommandLine;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System;
using System.Runtime.ExceptionServices;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
    public async Task<ServiceResponse<bool>> DeleteIdsRulesAsync(IDSRulesActionInputDto input, string? changedBy)
    {

        try
        {
            _logger.LogDebug(
                "Running DeleteRuleAsync with ApplyActionOnAllSearchResults: {OnAllResults}",
                input.ApplyActionOnAllSearchResults);

            var getRulesResponse = await GetIdsRulesSearchQuery(
                getNotDeleted: false,
                applyActionOnAllSearchResults: input.ApplyActionOnAllSearchResults,
                searchParameters: input.SearchParameters!,
                rules: input.Rules,
                disableTracking: false,
                includeSources: true,
                includeRevisions: true,
                includeRevisionFiles: false);

            if (!getRulesResponse.Success)
            {
                // A failed lookup passes its own status code and description through to the
                // caller, so nothing is deleted or logged.
                return new ServiceResponse<bool>(getRulesResponse.Success, getRulesResponse.StatusCode, getRulesResponse.Description);
            }

            _logger.LogDebug("Preparing the rule change logs...");

            // One correlation id and one timestamp are shared by every change row from this call,
            // so the rows can be grouped as a single batch.
            var correlationId = UuidExtensions.Uuid7.Guid();
            var now = _dateTimeProvider.UtcNow;
            // This must run before the delete, because afterwards the query would match no rows
            // and the old source code would be lost.
            var ruleChanges = await getRulesResponse.Data!.Select(r => new RuleChange
            {
                SignatureId = r.SignatureId,
                ChangesCorrelationId = correlationId,
                SignatureRev = r.SignatureRev,
                ChangeType = RuleChangeType.RuleRevisionDeleted,
                ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                OldValue = r.SignatureSourceCode,
                NewValue = null,
                CreatedBy = changedBy,
                CreatedAt = now
            })
            .ToListAsync();

            _logger.LogDebug("Deleting rules...");

            // ExecuteDeleteAsync sends one set-based DELETE straight to the database and skips the
            // change tracker, so SaveChangesAsync is not needed for it.
            await getRulesResponse.Data!.ExecuteDeleteAsync();

            _logger.LogDebug("Inserting the rule change logs...");

            // When no rules matched, both the insert and SaveChangesAsync are skipped.
            if (ruleChanges.Count != 0)
            {
                await _dbcontext.RuleChanges.AddRangeAsync(ruleChanges);

                await _dbcontext.SaveChangesAsync();
            }

            _logger.LogDebug("Exiting DeleteRuleAsync successfully");

            return new ServiceResponse<bool>(success: true, ResponseStatus.Ok, data: true);
        }
        catch (Exception ex)
        {
            // The error log holds only the message, and the full exception goes to the debug log.
            _logger.LogError("Error in DeleteRuleAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<bool>(success: false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Rule.");
        }
    }
}
