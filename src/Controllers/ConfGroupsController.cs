/*
 * Exposes the administrator endpoints that change configuration groups: editing a group's
 * settings, reverting them to a configuration set, creating and deleting groups, and moving hosts
 * between groups. Every action needs the class-wide sign-in plus the Clusters.UpdateConfig policy.
 * Each one passes its route and body values straight to the injected group service.
 * ToApiResponseResult then turns the service response into the HTTP result, so the status mapping
 * is not repeated in each action.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Controllers {

    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ConfGroupsController : ControllerBase {

        private readonly IConfGroupService _confGroupService;
        public ConfGroupsController(IConfGroupService confGroupService) {
            _confGroupService = confGroupService;
        }

        /// <summary>
        /// The group id comes from the route and the settings changes come from the JSON body.
        /// </summary>
        [HttpPost("{confGroupId}/updateSettings")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> UpdateConfGroupSettings(long confGroupId, [FromBody] UpdateConfGroupSettingsInputDto input) {

            // ChangedTargetSoftwaresSettings is read through its JsonValueKind. A property left
            // out of the body keeps the default element, whose ValueKind is Undefined, and an
            // explicit JSON null arrives as Null. Both cases are rejected with 400 before the
            // service is called.
            if (input?.ChangedTargetSoftwaresSettings.ValueKind == System.Text.Json.JsonValueKind.Undefined || input?.ChangedTargetSoftwaresSettings.ValueKind == System.Text.Json.JsonValueKind.Null) {
                return StatusCode(400, new BrameRix.Infrastructure.ResponseHandler.ApiResponse<Dtos.ClusterDtos.ClusterTaskOutputDto>(false, BrameRix.Infrastructure.ResponseHandler.ResponseStatus.BadRequest, "changedTargetSoftwaresSettings is required."));
            }

            // Reached only when the settings element holds some JSON value; its shape is left to
            // the service to check.
            var confGroupSettingsUpdateResponse = await _confGroupService.UpdateConfGroupSettingsAsync(confGroupId, input);
            return confGroupSettingsUpdateResponse.ToApiResponseResult();
        }

        /// <summary>
        /// Unlike the settings update, this body goes to the service with no check in the
        /// controller.
        /// </summary>
        [HttpPost("{confGroupId}/revertToConfSet")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> RevertConfGroupSettingsToConfSet(long confGroupId, [FromBody] RevertConfGroupSettingInputDto input) {
            var confGroupRevertResponse = await _confGroupService.RevertConfGroupSettingsToConfSetAsync(confGroupId, input);
            return confGroupRevertResponse.ToApiResponseResult();
        }

        [HttpPost("createConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<ConfGroup>> CreateConfGroup([FromBody] CreateConfGroupInputDto input) {
            var createConfGroupResponse = await _confGroupService.CreateConfGroupAsync(input);
            return createConfGroupResponse.ToApiResponseResult();
        }

        /// <summary>
        /// The group to delete is named in the body rather than the route, unlike the two actions
        /// above.
        /// </summary>
        [HttpPost("deleteConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> DeleteConfGroup([FromBody] DeleteConfGroupInputDto input) {
            var deleteConfGroupResponse = await _confGroupService.DeleteConfGroupAsync(input);
            return deleteConfGroupResponse.ToApiResponseResult();
        }

        /// <summary>
        /// The hosts and the target group both come from the body; the service decides the outcome
        /// and ToApiResponseResult maps it.
        /// </summary>
        [HttpPost("moveHostsToConfGroup")]
        [Authorize(Policy = "Clusters.UpdateConfig")]
        public async Task<ActionResult<bool>> MoveHostsToConfGroup([FromBody] MoveHostsToConfGroupInputDto input) {
            var moveHostsToConfGroupResponse = await _confGroupService.MoveHostsToConfGroup(input);
            return moveHostsToConfGroupResponse.ToApiResponseResult();
        }

    }
}
