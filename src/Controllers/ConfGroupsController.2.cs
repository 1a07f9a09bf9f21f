/*
 * Exposes HTTP POST endpoints for changing configuration groups: updating or reverting their
 * settings, creating and deleting groups, and moving hosts into a group. Each action passes its
 * JSON body, plus the route id where there is one, straight to the injected service. It then turns
 * the service result into the HTTP response through ToApiResponseResult. The class-level Authorize
 * requires a signed-in caller, and every action also requires the Clusters.UpdateConfig policy.
 * Only the settings update checks its input before calling the service.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ConfGroupsController : ControllerBase
    {
        /// <summary>
        /// Performs all reads and writes for these actions; the controller keeps no state of its
        /// own.
        /// </summary>
        private readonly IConfGroupService _confGroupService;

        public ConfGroupsController(IConfGroupService confGroupService)
        {
            _confGroupService = confGroupService;
        }

        [HttpPost("{confGroupId}/updateSettings")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> UpdateConfGroupSettings(long confGroupId, [FromBody] UpdateConfGroupSettingsInputDto input)
        {
            // A missing body makes input?. yield null. An omitted settings property leaves the
            // JSON element Undefined, and an explicit JSON null gives Null. All three cases are
            // turned away here, so the service is only called with a real JSON value.
            if (input?.ChangedTargetSoftwaresSettings is null || input.ChangedTargetSoftwaresSettings.ValueKind == System.Text.Json.JsonValueKind.Undefined || input.ChangedTargetSoftwaresSettings.ValueKind == System.Text.Json.JsonValueKind.Null)
            {
                // Rejects with 400 and a message naming the required field; nothing is sent to the
                // service.
                return StatusCode(400, new ApiResponse<BrameRix.Dtos.ClusterDtos.ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "changedTargetSoftwaresSettings is required."));
            }
            var result = await _confGroupService.UpdateConfGroupSettingsAsync(confGroupId, input);

            return result.ToApiResponseResult();
        }

        [HttpPost("{confGroupId}/revertToConfSet")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> RevertConfGroupSettingsToConfSet(long confGroupId, [FromBody] RevertConfGroupSettingInputDto input)
        {
            // Unlike the update action, this body is handed on without checks, so any validation
            // of the revert request rests with the service.
            var result = await _confGroupService.RevertConfGroupSettingsToConfSetAsync(confGroupId, input);

            return result.ToApiResponseResult();
        }

        [HttpPost("createConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<ConfGroup>> CreateConfGroup([FromBody] CreateConfGroupInputDto input)
        {
            var result = await _confGroupService.CreateConfGroupAsync(input);
            return result.ToApiResponseResult();
        }

        [HttpPost("deleteConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> DeleteConfGroup([FromBody] DeleteConfGroupInputDto input)
        {
            // The group to delete is identified from the body, not from the route.
            var result = await _confGroupService.DeleteConfGroupAsync(input);
            return result.ToApiResponseResult();
        }

        [HttpPost("moveHostsToConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> MoveHostsToConfGroup([FromBody] MoveHostsToConfGroupInputDto input)
        {
            var result = await _confGroupService.MoveHostsToConfGroup(input);

            return result.ToApiResponseResult();
        }
    }
}
