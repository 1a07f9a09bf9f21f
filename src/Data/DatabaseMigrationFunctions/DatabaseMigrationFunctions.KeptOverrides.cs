/*
 * Gathers rule overrides as history text: one query loads only rules with at least one of the four
 * override columns set, then each rule's values are converted and flattened into one KeptOverride
 * per piece.
 */
using BrameRix.Data;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Data.DatabaseMigrationFunctions;

public static partial class DatabaseMigrationFunctions
{
	private enum RuleValueReason
	{
		MatchesText,
		TextValueFilledIn,
		EmptyStringCleared,
		OverrideAlreadySet,
		KeptAsOverride,
		ResetToTheText,
		TextUnreadable,
		UnloadableResetToTheText,
		TooLongResetToTheText,
		TextChangedSinceTheEdit,
	}
	private enum OverrideOrigin
	{
		RecordedUserChoice,
		HistoryDoesNotExplain,
		CarriedOverFromOlderRevision,
		LeftByVendorEdit,
		Unknown,
	}

	extension(BrameRixContext dbContext)
	{
		private async Task<List<KeptOverride>> GetOverridesFromConfigurationAsync()
		{
			// The filter and projection run in the database, so rules without overrides are never
			// loaded and no full entities are tracked.
			var result =
				await dbContext.IDSRules
					.Where(r =>
						r.SignatureActionOverride != null ||
						r.SignaturePriorityOverride != null ||
						r.SignatureTargetOverride != null ||
						r.SignatureThresholdOverride != null)
					.Select(r => new
						{
							r.Id,
							r.SignatureId,
							r.SignatureRev,
							r.SignatureActionOverride,
							r.SignaturePriorityOverride,
							r.SignatureTargetOverride,
							r.SignatureThresholdOverride
						}
					)
					.ToListAsync();

			List<KeptOverride> overrides = [];
			foreach (var rule in result)
			{
				var pieces = ValuesAsHistoryText(
					rule.SignatureActionOverride, rule.SignaturePriorityOverride, rule.SignatureTargetOverride, rule.SignatureThresholdOverride);
				foreach (var (item, value) in pieces)
				{
					// Pieces whose text is null are dropped; the rule's Id, signature and revision
					// repeat on each entry it yields.
					if (value is not null)
					{
						overrides.Add(new(rule.Id, rule.SignatureId, rule.SignatureRev, item, value));
					}
				}
			}
			return overrides;
		}
	}
}
