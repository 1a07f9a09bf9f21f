/*
 * Exposes HTTP endpoints under api/v1/Indicators to list, read, summarize, change status, create,
 * import, delete and rescore indicators. Each action passes its input to the indicator service and
 * converts the returned result with ToApiResponseResult, so the service decides the status code,
 * the error and the payload shape. Every route requires an authenticated caller and also a policy
 * for that action: view, update, create or delete. The two creation actions first look up the
 * logged-in user so they can pass the user name to the service, and they return that lookup's
 * failure as the response if it fails.
 */
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers;

/// <summary>
/// The [controller] token resolves to "Indicators". The class-level Authorize and JSON Consumes
/// apply to every action unless an action overrides them, as bulkimport does for multipart uploads.
/// </summary>
[Route("api/v1/[controller]")]
[ApiController]
[Authorize]
[Consumes("application/json")]
[Produces("application/json")]
public class IndicatorsController(IIndicatorService indicatorService, IUserService userService) : ControllerBase
{
	private readonly IIndicatorService _indicatorService = indicatorService;
	/// <summary>
	/// Only the two creation actions use this service, to find out who is creating indicators.
	/// </summary>
	private readonly IUserService _userService = userService;

	#region List, Retrieve and Stats

	/// <summary>
	///     Get indicators list
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("getIndicators")]
	[Authorize(Policy = "IOCs.View")]
	public async Task<ActionResult> GetIndicatorsAsync(GetIndicatorsInputDto input)
	{
		// Listing uses POST so the query DTO travels in the request body, where ApiController
		// binds complex parameters by default.
		var result = await _indicatorService.GetIndicatorsAsync(input);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Get a specific indicator by its ID
	/// </summary>
	/// <param name="id"></param>
	/// <returns></returns>
	[HttpGet("{id}")]
	[Authorize(Policy = "IOCs.View")]
	public async Task<ActionResult> GetIndicatorAsync(long id)
	{
		// The id comes from the route. A value that cannot bind to long makes ApiController return
		// 400 before this line runs.
		var result = await _indicatorService.GetIndicatorAsync(id);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Get indicators stats
	/// </summary>
	/// <returns></returns>
	[HttpGet("stats")]
	[Authorize(Policy = "IOCs.View")]
	public async Task<ActionResult> GetIndicatorsStatsAsync()
	{
		// The literal "stats" segment takes routing precedence over "{id}", so GET stats is never
		// parsed as an id.
		var result = await _indicatorService.GetIndicatorsStatsAsync();
		return result.ToApiResponseResult();
	}

	#endregion

	#region Update Status

	/// <summary>
	///		Enable indicators
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("enable")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> EnableIndicatorAsync(IndicatorsActionInputDto input)
	{
		// The five status endpoints share SetIndicatorStatusAsync and differ only in the
		// IndicatorStatus value they pass.
		var result = await _indicatorService.SetIndicatorStatusAsync(input, IndicatorStatus.Enabled);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Disable Indicators
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("disable")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> DisableIndicatorAsync(IndicatorsActionInputDto input)
	{
		var result = await _indicatorService.SetIndicatorStatusAsync(input, IndicatorStatus.Disabled);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Expire Indicators
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("expire")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> ExpireIndicatorAsync(IndicatorsActionInputDto input)
	{
		var result = await _indicatorService.SetIndicatorStatusAsync(input, IndicatorStatus.Expired);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Set Indicator Status to Review
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("setStatusToReview")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> SetIndicatorStatusToReviewAsync(IndicatorsActionInputDto input)
	{
		var result = await _indicatorService.SetIndicatorStatusAsync(input, IndicatorStatus.Review);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Whitelist Indicator
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("whitelist")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> WhitelistIndicatorAsync(IndicatorsActionInputDto input)
	{
		var result = await _indicatorService.SetIndicatorStatusAsync(input, IndicatorStatus.Whitelisted);
		return result.ToApiResponseResult();
	}

	#endregion

	#region Add and Delete Indicator, Update Indicator Score

	/// <summary>
	///		Add New Indicators
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("add")]
	[Authorize(Policy = "IOCs.Create")]
	public async Task<ActionResult> AddNewIndicatorsAsync(AddNewIndicatorsInputDto input)
	{
		// If the current user cannot be resolved, the lookup's own result becomes the response and
		// no indicator is created.
		var lggedInUser = await _userService.GetLoggedInUserDetailsAsync();
		if (!lggedInUser.Success)
			return lggedInUser.ToApiResponseResult();

		// Each submitted string becomes a new Indicator with only Value set, paired with an empty
		// attribute collection. For example, two values produce two pairs with zero attributes
		// each.
		var indicators = input.Indicators.Select(i => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = i }, Array.Empty<IndicatorAttribute>())).ToList();

		// Status, score and expiry come once from the request and are passed for the whole batch,
		// along with the creator's user name.
		var result = await _indicatorService.CreateIndicatorsAsync(
			indicators,
			input.IndicatorsStatus,
			input.IndicatorsScore.Value,
			input.ExpireIndicatorsAfter.Value,
			lggedInUser.Data.UserName);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Bulk Import Indicators from uploaded files
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("bulkimport")]
	[Authorize(Policy = "IOCs.Create")]
	[Consumes("multipart/form-data")]
	public async Task<ActionResult> ImportIndicatorsFromFileAsync([FromForm] ImportIndicatorsFromFileInputDto input)
	{
		// This is the same user check as the add action, run before any uploaded file is handed
		// on.
		var lggedInUser = await _userService.GetLoggedInUserDetailsAsync();
		if (!lggedInUser.Success)
			return lggedInUser.ToApiResponseResult();

		// The uploaded files are passed through unread, so the service does the parsing and
		// validation of their content.
		var result = await _indicatorService.ImportIndicatorsFromFileAsync(
			input.Files,
			input.IndicatorsStatus,
			input.IndicatorsScore.Value,
			input.ExpireIndicatorsAfter.Value,
			lggedInUser.Data.UserName);

		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Delete Indicator
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("delete")]
	[Authorize(Policy = "IOCs.Delete")]
	public async Task<ActionResult> DeleteIndicatorAsync(IndicatorsActionInputDto input)
	{
		// Delete takes the same action DTO as the status changes but requires the IOCs.Delete
		// policy.
		var result = await _indicatorService.DeleteIndicatorAsync(input);
		return result.ToApiResponseResult();
	}

	/// <summary>
	///		Update Indicator Score
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	[HttpPost("updateScore")]
	[Authorize(Policy = "IOCs.Update")]
	public async Task<ActionResult> UpdateIndicatorScoreAsync(UpdateIndicatorsScoreInputDto input)
	{
		// Rescoring takes its own DTO and is guarded by the update policy, like the status
		// changes.
		var result = await _indicatorService.UpdateIndicatorScoreAsync(input);
		return result.ToApiResponseResult();
	}

	#endregion
}
