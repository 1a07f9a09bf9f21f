/*
 * Changes where a set of IDS rules deploy and which clusters they target, and writes an audit
 * entry for each rule that actually changes. Requested clusters are checked first, and any missing
 * ID ends the call with NotFound before any rule is touched. Rule IDs come from the shared search
 * query and are handled in batches of 1000. Each batch is loaded with its clusters, updated, and
 * saved by its own SaveChangesAsync call. Every change in one call shares a single timestamp and
 * correlation ID.
 */
using System.Data;
using System.Linq.Expressions;
using UuidExtensions;
using BrameRix.Services.Interfaces;
using BrameRix.Dtos;
using Microsoft.EntityFrameworkCore;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Models;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
	public async Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(
			ChangeIdsRulesDeploymentSettingsInputDto input,
			string changedBy)
	{
		try
		{
			_logger.LogDebug("Running ChangeIdsRulesDeploymentSettingsAsync with ApplyActionOnAllSearchResults: {OnAllResults} , WhereToDeploy: {WhereToDeploy}",
					input.ApplyActionOnAllSearchResults,
					input.WhereToDeploy);

			// This list stays empty for IdleDevice or when no clusters are given, so a non-idle
			// target with no clusters clears the clusters of every rule that has some.
			var dbClusters = new List<Cluster>();
			if (input.WhereToDeploy != WhereToDeploy.IdleDevice
					&& input.Clusters is not null && input.Clusters.Count > 0)
			{
				dbClusters = await _dbcontext.Clusters
						.Where(c => input.Clusters.Select(c => c.Id).Contains(c.Id))
						.ToListAsync();
				
				// If fewer stored clusters come back than were requested, the missing IDs are
				// reported and nothing is modified.
				if (dbClusters.Count != input.Clusters?.Count)
				{
					var notFoundClusterIds = input.Clusters!.Where(c => !dbClusters.Select(c => c.Id).Contains(c.Id)).ToList();

					_logger.LogWarning("Clusters with the following IDs were not found: {Clusters}",
							string.Join(", ", notFoundClusterIds.Select(c => c.Id)));
					return new ServiceResponse<bool>(
							false,
							ResponseStatus.NotFound,
							"Clusters with the following IDs were not found: " + string.Join(", ", notFoundClusterIds.Select(c => c.Id))
					);
				}
			}

			var ruleIdsQueryResponse = await GetIdsRulesSearchQuery(
					withPagination: true,
					applyActionOnAllResults: input.ApplyActionOnAllSearchResults,
					input.SearchParameters,
					input.Rules,
					queryMustExcludeIdlesCategory: false,
					queryMustExcludeGlobalFilters: false,
					queryMustExcludeLocalFilters: false,
					queryMustExcludeNonDeletedFilter: true
			);
			if (!ruleIdsQueryResponse.Success)
			{
				return new ServiceResponse<bool>(
						ruleIdsQueryResponse.Success,
						ruleIdsQueryResponse.StatusCode,
						ruleIdsQueryResponse.Description
				);
			}

			// Rules already set to IdleDevice are filtered out in the query, so they never load;
			// the check inside the loop skips the same rules again.
			if (input.WhereToDeploy == WhereToDeploy.IdleDevice)
			{
				ruleIdsQueryResponse.Data = ruleIdsQueryResponse.Data.Where(r => (int)r.WhereToDeploy != (int)input.WhereToDeploy);
			}
			var ruleIds = await ruleIdsQueryResponse.Data.Select(r => r.Id).ToListAsync();

			var now = _dateTimeProvider.UtcNow;
			var changesCorrelationId = Uuid7.Guid();
			var batchSize = 1000;
			// The in-memory ID list is sliced page by page. For example, 2500 IDs give slices of
			// 1000, 1000 and 500, and the empty fourth slice ends the loop.
			for (var pageNumber = 0;
					ruleIds.Skip(pageNumber * batchSize).Take(batchSize).ToList() is var ruleIdsBatch && ruleIdsBatch.Count > 0;
					pageNumber++)
			{
				var rules = await _dbcontext.IDSRules
						.Where(r => ruleIdsBatch.Contains(r.Id))
						.Include(r => r.Clusters)
						.ToListAsync();

				_logger.LogDebug("Working on Page #{PageNumber} with {RulesCount} rules", pageNumber + 1, rules.Count);
				foreach (var rule in rules)
				{
					var didChange = false;
					if (input.WhereToDeploy == WhereToDeploy.IdleDevice && rule.WhereToDeploy == input.WhereToDeploy)
						continue;

					// The old settings are captured before any change so the audit OldValue shows
					// the earlier state.
					var oldClusters = Utils.GetDeploymentSettingsAsString(rule.WhereToDeploy, rule.Clusters);
					if (rule.WhereToDeploy != input.WhereToDeploy)
					{
						rule.WhereToDeploy = input.WhereToDeploy;
						_dbcontext.Entry(rule).Property(r => r.WhereToDeploy).IsModified = true;
						rule.UpdatedAt = now;
						_dbcontext.Entry(rule).Property(r => r.UpdatedAt).IsModified = true;

						didChange = true;
					}

					if (input.WhereToDeploy != WhereToDeploy.IdleDevice)
					{
						// The cluster ID sets are compared after sorting, so [3, 1] and [1, 3]
						// count as equal and leave the rule unchanged.
						if (!rule.Clusters.Select(c => c.Id).Order().SequenceEqual(dbClusters.Select(c => c.Id).Order()))
						{
							// update clusters to new values
							rule.Clusters.Clear();
							foreach (var cluster in dbClusters)
							{
								rule.Clusters.Add(cluster);
							}
							_dbcontext.Entry(rule).Collection(r => r.Clusters).IsModified = true;

							rule.UpdatedAt = now;
							_dbcontext.Entry(rule).Property(r => r.UpdatedAt).IsModified = true;

							didChange = true;
						}
					}

					// The whole entity is marked Modified, so unchanged rules in the batch are
					// also written on save.
					_dbcontext.Entry(rule).State = EntityState.Modified;

					if (!didChange)
						continue;

					var change = new RuleChange
					{
						SignatureId = rule.SignatureId,
						ChangesCorrelationId = changesCorrelationId,
						SignatureRev = rule.SignatureRev,
						ChangeType = RuleChangeType.RuleRevisionUpdated,
						ChangedItem = RuleChangedItem.DeploymentSettings,
						OldValue = oldClusters,
						NewValue = Utils.GetDeploymentSettingsAsString(input.WhereToDeploy, dbClusters),
						CreatedBy = changedBy,
						CreatedAt = now
					};
					// Audit rows are added only for rules whose target or clusters differ.
					await _dbcontext.RuleChanges.AddAsync(change);
				}

				_logger.LogDebug("Saving Changes...");
				// Saving per batch means that if a later batch throws, the earlier batches stay
				// saved and the caller still gets BackendError.
				await _dbcontext.SaveChangesAsync();
			}

			_logger.LogDebug("Exiting ChangeIdsRulesDeploymentSettingsAsync successfully");
			return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
		}
		catch (Exception ex)
		{
			_logger.LogError("Error in ChangeIdsRulesDeploymentSettingsAsync: {Msg}", ex.Message);
			_logger.LogDebug(ex.ToString());

			return new ServiceResponse<bool>(
					false,
					ResponseStatus.BackendError,
					"Unexpected error encountered while changing rules deployment settings"
			);
		}
	}
}
