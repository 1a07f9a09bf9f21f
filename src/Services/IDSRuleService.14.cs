/*
 * Builds the filter data for IDS rules with three read-only queries. The first returns every
 * category with its parent id and the number of rules linked to it. The second returns the
 * distinct non-null signature classtypes across all rules. The third returns the distinct
 * protocol, metadata and user-added attributes, each with a display label. The queries run one
 * after another on the shared context, and any exception becomes a BackendError response instead
 * of being thrown.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services
{
	public partial class IDSRuleService
	{

		/// <summary>
		/// Asynchronously retrieves filter items for IDS rules, including categories, rule classtypes, and rule attributes.
		/// </summary>
		/// <returns>A <see cref="ServiceResponse{T}"/> containing <see cref="GetIDSRulesStatsOutputDto"/> with categories, classtypes, and attributes.</returns>
		public async Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync()
		{
			try
			{
				_logger.LogDebug("Running GetIDSRulesStatsAsync.");

				// RulesCount is the IDSRules navigation count inside the projection, so the count
				// is computed by the query instead of by loading the rules.
				var categories = await _dbcontext.Categories
					.AsNoTracking()
					.Include(cat => cat.ParentCategory)
					.Select(cat => new CategoryOutputDto
					{
						Id = cat.Id,
						ParentCategoryId = cat.ParentCategory!.Id,
						Name = cat.Name!,
						Description = cat.Description,
						RulesCount = cat.IDSRules.Count
					})
					.ToListAsync();

				var classtypes = await _dbcontext.IDSRules
						.AsNoTracking()
						.Select(r => r.SignatureClasstype)
						.Where(c => c != null)
						.Distinct()
						.ToListAsync();

				var attributes = await _dbcontext.RuleAttributes
					.AsNoTracking()
					.Where(a => a.Type == RuleAttributeType.RuleProtocol || a.Type == RuleAttributeType.RuleMetadata || a.Type == RuleAttributeType.UserAdded)
					.Where(a => a.Name != "created_at" && a.Name != "updated_at")
					.Select(a => new RuleAttributeOutputDto
					{
						Name = a.Name,
						Type = a.Type!,
						Value = a.Value,
						Label = $"{a.Name}:{a.Value}"
					})
					.Distinct()
					.ToListAsync();

				_logger.LogDebug("Exiting GetIDSRulesStatsAsync successfully");
				return new ServiceResponse<GetIDSRulesStatsOutputDto>(
					success: true,
					statusCode: ResponseStatus.Ok,
					data: new GetIDSRulesStatsOutputDto
					{
						Categories = categories,
						Classtypes = classtypes,
						Attributes = attributes
					});
			}
			catch (Exception e)
			{
				_logger.LogError("Error in GetIDSRulesStatsAsync: {Msg}", e.Message);
				_logger.LogDebug(e.ToString());
				return new ServiceResponse<GetIDSRulesStatsOutputDto>(
					false,
					ResponseStatus.BackendError,
					"Unexpected error encountered while retrieving IDS Rules stats.");
			}
		}
	}
}
