/*
 * Exposes the rule-management HTTP API, where nearly every action is a thin adapter between the
 * request and the rule service. Permission policies are checked through attributes before an
 * action runs. Actions that change data first resolve the signed-in user, then pass the request
 * DTO and that user's name to the service. The service's response object is turned into the HTTP
 * result by ToApiResponseResult, so the service decides most status codes and bodies. Bulk import
 * is the one action with its own logic: it checks a custom deployment template against the
 * database and builds a default source name before delegating. Read-only actions skip the user
 * lookup.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Controllers
{
    /// <summary>
    /// Every action inherits this base route, JSON request and response handling, and the automatic
    /// model validation that ApiController provides. The class-level Authorize requires an
    /// authenticated caller. Each action's own Policy attribute then adds the specific Rules
    /// permission on top of that.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class IDSRulesController : ControllerBase
    {
        /// <summary>
        /// Rule service that carries out every rule, category, template, statistics and history
        /// operation. Each action ends by delegating to it.
        /// </summary>
        private readonly IIDSRuleService _idsRuleService;
        /// <summary>
        /// Resolves the signed-in caller. Write actions pass the caller's user name to the service,
        /// and the import and add actions also use it to build a default source name.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Database context. In this controller it is used only by the bulk import, to confirm that
        /// a custom deployment template exists before the service is called.
        /// </summary>
        private readonly BrameRixContext _dbcontext;

        /// <summary>
        /// ASP.NET Core dependency injection supplies all three dependencies. MVC creates a
        /// controller instance per request, so these fields live for one request.
        /// </summary>
        public IDSRulesController(IIDSRuleService idsRuleService, IUserService userService, BrameRixContext dbcontext)
        {
            // Assignments only; the constructor does no validation, so a missing registration
            // fails when the container resolves the controller.
            _idsRuleService = idsRuleService;
            _userService = userService;
            _dbcontext = dbcontext;
        }

        /// <summary>
        /// Overrides the class-level JSON Consumes so this action accepts multipart uploads.
        /// FromForm binds the DTO, including its Files collection, its status choices and its
        /// deployment fields, from form fields.
        /// </summary>
        [Consumes("multipart/form-data")]
        [HttpPost("bulkimport")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> ImportRulesFromFileAsync(
            [FromForm] ImportRulesFromFileInputDto input)
        {
            // Step 1: Get the logged-in user.
            var userDetailsResponse = await _userService.GetLoggedInUserDetailsAsync();
            // If the user lookup fails, the request ends with that lookup's own response before
            // any input is checked. An import therefore never reaches the service without a known
            // user name.
            if (!userDetailsResponse.Success)
            {
                // The failure response is returned as it came from the user service, so its status
                // code is not changed here.
                return userDetailsResponse.ToApiResponseResult();
            }

            // ⭐ Step 2: Validate template if Custom mode
            IdsRuleDeploymentTemplate? validatedTemplate = null;
            // Template checks apply only in Custom mode. In any other mode validatedTemplate stays
            // null, and a template object sent by the client is never read or passed on.
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                // Ids of zero or below count as missing. A template object that arrives with the
                // default Id of 0 is rejected here just like an absent one.
                if (input.DeploymentTemplate == null || input.DeploymentTemplate.Id <= 0)
                {
                    // Error bodies reuse the ApiResponse shape the service returns, typed to the
                    // import output DTO, so clients parse one format. These two errors are wrapped
                    // with BadRequest and NotFound directly rather than through
                    // ToApiResponseResult.
                    var errorResponse = new ApiResponse<ImportRulesFromFileOutputDto>(
                        false,
                        ResponseStatus.BadRequest,
                        "Deployment Template is required when Deployment Mode is set to Custom"
                    );
                    // Ends the request with HTTP 400 before any database query or file handling
                    // takes place.
                    return BadRequest(errorResponse);
                }

                // ⭐ Verify template exists
                validatedTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Id == input.DeploymentTemplate.Id);

                // The lookup above reads without change tracking, so the template entity passed to
                // the service is not tracked by this context. A null result means no row has that
                // Id, and the request ends before the service is called.
                if (validatedTemplate == null)
                {
                    var errorResponse = new ApiResponse<ImportRulesFromFileOutputDto>(
                        false,
                        ResponseStatus.NotFound,
                        $"Deployment template with ID {input.DeploymentTemplate.Id} was not found"
                    );
                    // Sends HTTP 404 with the requested Id in the message.
                    return NotFound(errorResponse);
                }
            }

            // Step 3: Determine the sourceName.
            string sourceName = string.IsNullOrWhiteSpace(input.SourceName)
                ? (string.IsNullOrEmpty(userDetailsResponse.Data.Email)
                    ? userDetailsResponse.Data.UserName
                    : $"{userDetailsResponse.Data.UserName} ({userDetailsResponse.Data.Email})")
                : input.SourceName;

            // Step 4: Call the service to handle the actual data uppending
            var response = await _idsRuleService.ImportRulesFromFileAsync(
                input.Files,
                input.StatusForNewRule,
                input.StatusForNewRuleRev,
                input.StatusForCurrentRuleRev,
                input.ImportOldRuleRev,
                sourceName,
                input.DeploymentMode,
                validatedTemplate,
                userDetailsResponse.Data.UserName
            );
            // The service receives the three status choices, the old-revision flag, the mode, the
            // validated template (or null) and the resolved sourceName. A blank SourceName falls
            // back to the caller: user analyst1 with no email gives "analyst1". The service's
            // result, success or failure, is converted by ToApiResponseResult.
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to enable a specific IDS rule based on its ID.
        /// </summary>
        /// <param name="input">Model containing the list of rule ids to enable <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("enableRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> EnableRuleAsync(IDSRulesActionInputDto input)
        {
            // The four status routes share one shape: resolve the caller, then call
            // SetRuleStatusAsync with the whole input DTO and a fixed SignatureStatus. This route
            // always passes Enabled.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            // If user resolution fails, its response is returned as it is, so no status change is
            // attempted without a user name.
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The route decides the status, not the request body. A client cannot pick a different
            // status through this endpoint.
            var response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Enabled, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to disable a specific IDS rule based on its ID.
        /// </summary>
        /// <param name="input">Model containing the list of rule ids to disable <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("disableRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> DisableRuleAsync(IDSRulesActionInputDto input)
        {
            // Same flow as EnableRuleAsync; only the SignatureStatus value differs. A change to
            // the shared service call has to be mirrored in all four status actions.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }

            // Disabled is the fixed target status for this route.
            var response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Disabled, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to expire a specific IDS rule based on its ID.
        /// </summary>
        /// <param name="input">Model containing the list of rule ids to expire <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("expireRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ExpireRuleAsync(IDSRulesActionInputDto input)
        {
            // Resolves the caller exactly as the other status routes do before expiring.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // Expired is passed as the status. It goes through the same SetRuleStatusAsync path as
            // Enabled and Disabled, not through the delete path.
            var response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Expired, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to set a specific IDS rule to Review status based on its ID.
        /// </summary>
        /// <param name="input">Model containing the list of rule ids to set to review status <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("setStatusToReview")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> SetRuleStatusToReviewAsync(IDSRulesActionInputDto input)
        {
            // Review uses the same guard and flow as the other status routes.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // SignatureStatus.Review is the only value that distinguishes this action from its
            // three neighbours.
            var response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Review, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to delete a specific IDS rule based on its ID.
        /// </summary>
        /// <param name="input">Model containing the list of rule ids to delete <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("delete")]
        [Authorize(Policy = "Rules.Delete")]

        public async Task<ActionResult> DeleteRuleAsync(IDSRulesActionInputDto input)
        {
            // Deletion requires Rules.Delete rather than Rules.Update, so a user who can change
            // status may still be refused here.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }
            // Removal uses its own service method instead of a status value, with the caller's
            // name passed along.
            var response = await _idsRuleService.DeleteRuleAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }



        /// <summary>
        /// Endpoint to get paginated IDS rules with advanced filtering.
        /// </summary>
        /// <param name="input">Filters and pagination parameters for retrieving IDS rules.</param>
        /// <returns>A paginated list of IDS rules matching the specified filters.</returns>
        [HttpPost("getRules")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRulesAsync(GetIDSRulesInputDto input)
        {
            // Uses POST so the filter and paging object travels in a JSON body. Because the call
            // only reads, no user is resolved, and any caller holding Rules.View gets the service
            // result.
            var response = await _idsRuleService.GetIDSRulesAsync(input);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Get comprehensive statistics about IDS rules.
        /// </summary>
        [HttpGet("stats")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRulesStatsAsync()
        {
            // Takes no input; all aggregation is done by the service and returned through the
            // usual response conversion.
            var response = await _idsRuleService.GetIDSRulesStatsAsync();
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Get all available deployment templates.
        /// </summary>
        [HttpGet("deploymentTemplates")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetAvailableIdsRuleDeploymentTemplatesAsync()
        {
            // Read-only listing, so no user lookup. Rules.View is enough to see every template the
            // service returns.
            var response = await _idsRuleService.GetAvailableIdsRuleDeploymentTemplatesAsync();
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Get a specific deployment template by ID.
        /// </summary>
        /// <param name="templateId">The ID of the deployment template to retrieve.</param>
        [HttpGet("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIdsRuleDeploymentTemplateAsync(long templateId)
        {
            // The templateId segment must parse as a long. A non-numeric segment fails model
            // binding, and ApiController answers with 400 before this method runs.
            var response = await _idsRuleService.GetIdsRuleDeploymentTemplateAsync(templateId);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Create a new IDS rule deployment template.
        /// </summary>
        /// <param name="input">New deployment template input details</param>
        /// <returns>The created deployment template output details</returns>
        [HttpPost("deploymentTemplates")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> CreateIdsRuleDeploymentTemplateAsync(CreateIdsRuleDeploymentTemplateInputDto input)
        {
            // Creating a template needs both Rules.Create and a resolved caller.
            var userDetailsResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!userDetailsResponse.Success)
            {
                return userDetailsResponse.ToApiResponseResult();
            }

            // The caller's user name is passed alongside the input, so the service receives who
            // created the template.
            var response = await _idsRuleService.CreateIdsRuleDeploymentTemplateAsync(input, userDetailsResponse.Data.UserName);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Update an existing IDS rule deployment template.
        /// </summary>
        /// <param name="templateId">The ID of the deployment template to update.</param>
        /// <param name="input">Updated deployment template input details</param>
        /// <returns>The updated deployment template output details</returns>
        [HttpPut("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> UpdateIdsRuleDeploymentTemplateAsync(long templateId, UpdateIdsRuleDeploymentTemplateInputDto input)
        {
            // Updating resolves the caller first; if that fails, the template is left untouched.
            var userDetailsResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!userDetailsResponse.Success)
            {
                return userDetailsResponse.ToApiResponseResult();
            }

            // The route id selects the template to change; the body carries only the new values.
            // Both go to the service together with the caller's name.
            var response = await _idsRuleService.UpdateIdsRuleDeploymentTemplateAsync(templateId, input, userDetailsResponse.Data.UserName);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Delete an existing IDS rule deployment template.
        /// </summary>
        /// <param name="templateId">The ID of the deployment template to delete.</param>
        /// <returns>A boolean indicating if the deployment template was successfully deleted.</returns>
        [HttpDelete("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.Delete")]
        public async Task<ActionResult> DeleteIdsRuleDeploymentTemplateAsync(long templateId)
        {
            // Template deletion is gated by Rules.Delete, like rule and category deletion.
            var userDetailsResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!userDetailsResponse.Success)
            {
                return userDetailsResponse.ToApiResponseResult();
            }

            // Only the route id and the caller's name are sent. The service decides what happens
            // when the id does not exist.
            var response = await _idsRuleService.DeleteIdsRuleDeploymentTemplateAsync(templateId, userDetailsResponse.Data.UserName);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to add a new IDS rule category.
        /// </summary>
        /// <param name="input">Model containing the category to be added <see cref="CategoryInputDto"/></param>
        [HttpPost("addNewCategory")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> AddNewCategoryAsync(CategoryInputDto input)
        {
            // Passes the input straight to the service. Unlike DeleteCategoryAsync, this action
            // resolves no user and supplies no user name.
            var response = await _idsRuleService.AddNewCategoryAsync(input);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to delete an IDS rule category.
        /// </summary>
        /// <param name="input">Model containing the category to be deleted <see cref="CategoryInputDto"/></param>
        [HttpPost("deleteCategory")]
        [Authorize(Policy = "Rules.Delete")]
        public async Task<ActionResult> DeleteCategoryAsync(CategoryInputDto input)
        {
            // Category deletion resolves the caller before anything else, so a failed lookup stops
            // the request.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }
            // The caller's name travels with the category DTO to the service.
            var response = await _idsRuleService.DeleteCategoryAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to move an IDS rule to a category
        /// </summary>
        /// <param name="input">Model containing the rule ids to move <see cref="MoveIDSRulesToCategoryInputDto"/></param>
        [HttpPost("moveToCategory")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> MoveIDSRulesToCategoryAsync(MoveIDSRulesToCategoryInputDto input)
        {
            // Moving rules counts as an update, so Rules.Update is the required permission.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            // The target category and the rule ids both come from MoveIDSRulesToCategoryInputDto.
            var response = await _idsRuleService.MoveIDSRulesToCategoryAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        [HttpPost("changeCategory")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesCategoryAsync(ChangeIDSRulesCategoryInputDto input)
        {
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            // The service's move to a category does this change; it takes the same selection.
            var response = await _idsRuleService.MoveIDSRulesToCategoryAsync(new MoveIDSRulesToCategoryInputDto
            {
                CategoryId = input.CategoryId,
                Rules = input.Rules,
                ApplyActionOnAllSearchResults = input.ApplyActionOnAllSearchResults,
                SearchParameters = input.SearchParameters
            }, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to remove an IDS rules from its assigned category.
        /// </summary>
        /// <param name="input">Model containing the rule ids to remove <see cref="IDSRulesActionInputDto"/></param>
        [HttpPost("removeFromCategory")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> RemoveIDSRulesFromCategoryAsync(IDSRulesActionInputDto input)
        {
            // Removing rules from a category needs no target category, so the plain rule-id DTO is
            // reused here.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The service receives only the rule ids and the caller's name.
            var response = await _idsRuleService.RemoveIDSRulesFromCategoryAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to change an IDS rules action.
        /// </summary>
        /// <param name="input">Model containing the action rule ids to change and action name <see cref="ChangeIDSRulesActionInputDto"/></param>
        [HttpPost("changeAction")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input)
        {
            // Same guard as the other bulk-change actions: no change is made without a resolved
            // user.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The new action name and the rule ids arrive together in
            // ChangeIDSRulesActionInputDto, and the service applies the change.
            var response = await _idsRuleService.ChangeIDSRulesActionAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Change the priority of IDS rules.
        /// </summary>
        /// <param name="input">Model containing the rule IDs and new priority values<see cref="ChangeIdsRulesPriorityInputDto"/></param>
        /// <returns>Result of the operation</returns>
        [HttpPost("changePriority")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesPriorityAsync(ChangeIdsRulesPriorityInputDto input)
        {
            // Priority changes follow the shared update pattern of user lookup, then service call.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The new priority values and rule ids are read from the body. Any range rules for the
            // values are enforced by the DTO or the service, not here.
            var response = await _idsRuleService.ChangeIDSRulesPriorityAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Change the target of IDS rules.
        /// </summary>
        /// <param name="input">Model containing the rule IDs and new target value <see cref="ChangeIdsRulesTargetInputDto"/></param>
        /// <returns>Result of the operation</returns>
        [HttpPost("changeTarget")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesTargetAsync(ChangeIdsRulesTargetInputDto input)
        {
            // Resolves the caller before changing targets so the service receives a user name.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // Target value and rule ids come from ChangeIdsRulesTargetInputDto, which is passed
            // through without any change.
            var response = await _idsRuleService.ChangeIDSRulesTargetAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Change the threshold of IDS rules.
        /// </summary>
        /// <param name="input">Model containing the rule IDs and new threshold <see cref="ChangeIdsRulesThresholdInputDto"/></param>
        /// <returns>Result of the operation</returns>
        [HttpPost("changeThreshold")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesThresholdAsync(ChangeIdsRulesThresholdInputDto input)
        {
            // Threshold changes are guarded the same way as the other rule updates.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The threshold settings are passed to the service exactly as they were bound from the
            // body.
            var response = await _idsRuleService.ChangeIDSRulesThresholdAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Change the deployment settings of IDS rules.
        /// </summary>
        /// <param name="input"> Model containing the rule ids and new deployment settings to change <see cref="ChangeIdsRulesDeploymentSettingsInputDto"/> </param>
        /// <returns>Result of the operation</returns>
        [HttpPost("changeDeploymentSettings")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input)
        {
            // Deployment-setting changes resolve the caller first, like every other write action.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // Unlike the import, this action does not check a deployment template against the
            // database before calling the service.
            var response = await _idsRuleService.ChangeIdsRulesDeploymentSettingsAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }


        /// <summary>
        /// Endpoint to retrieve details of a specific IDS Rule.
        /// </summary>
        /// <param name="id">The ID of the IDS Rule to retrieve.</param>
        /// <returns>Details of the IDS Rule.</returns>
        [HttpGet("{id}")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRuleAsync(long id)
        {
            // Literal routes such as stats and deploymentTemplates take precedence over this {id}
            // template in attribute routing, so GET .../stats reaches the statistics action. A
            // non-numeric id fails binding with 400.
            var response = await _idsRuleService.GetIDSRuleAsync(id);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Endpoint to update a specific IDS Rule based on its ID.
        /// </summary>
        /// <param name="ruleId">The ID of the IDS Rule to update.</param>
        /// <param name="input">The details to update for the IDS Rule <see cref="UpdateIDSRuleInputDto"/></param>
        /// <returns>Success or failure response based on the update operation.</returns>
        [HttpPost("{ruleId}/update")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input)
        {
            // Updating a single rule requires a resolved caller, just as the bulk changes do.
            var loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();

            }
            // The rule id comes from the route and the changes come from the body. Both, plus the
            // caller's name, go to the service.
            var response = await _idsRuleService.UpdateIDSRuleAsync(ruleId, input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Add a new IDS Rule.
        /// </summary>
        /// <param name="input">Details of the IDS Rule to add <see cref="NewIDSRuleInputDto"/></param>
        /// <returns>Details of the newly added IDS Rule.</returns>
        [HttpPost("new")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> AddNewIDSRuleAsync(NewIDSRuleInputDto input)
        {
            // Adding a rule requires Rules.Create and a resolved caller, whose details also feed
            // the default source name.
            var userDetailsResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!userDetailsResponse.Success)
            {
                return userDetailsResponse.ToApiResponseResult();
            }
            // Determine the sourceName.
            string sourceName = string.IsNullOrEmpty(userDetailsResponse.Data.Email)
                ? userDetailsResponse.Data.UserName
                : $"{userDetailsResponse.Data.UserName} ({userDetailsResponse.Data.Email})";

            // Only a null, empty or whitespace SourceName is replaced, and the default is written
            // into the input object itself before it is passed on. For example, user analyst1 with
            // email E and an empty SourceName gives "analyst1 (E)".
            input.SourceName = string.IsNullOrWhiteSpace(input.SourceName) ? sourceName : input.SourceName;

            // Proceed with creating the new IDS rule
            var response = await _idsRuleService.AddNewIDSRuleAsync(input, userDetailsResponse.Data.UserName);

            // Returns whatever the service produced for the new rule, converted to an HTTP result.
            return response.ToApiResponseResult();
        }



        /// <summary>
        /// Endpoint to retrieve all the history of changes of an specific IDS Rule with pagination and filters
        /// </summary>
        /// <param name="sid">The SID of the IDS Rule.</param>
        /// <param name="changeType"> Optional filter by type of change</param>
        /// <param name="changedItem"> Optional filter by field that was changed</param>
        /// <param name="createdBy"> Optional filter to search by user who made the change</param>
        /// <param name="createdAtFrom"> Optional filter to search by date when the change was made since this date</param>
        /// <param name="createdAtTo"> Optional filter to search by date when the change was made until this date</param>
        /// <param name="orderBy"> Optional ordering parameter for the query</param>
        /// <param name="descendingOrder"> Optional order configuration on the query, True by default</param>
        /// <param name="pageNumber">Page number to retrieve. Default is 1.</param>
        /// <param name="pageSize">Number of items per page. Default is 10.</param>
        /// <returns>The change history of the IDS Rule.</returns>
        [HttpGet("{sid}/changeHistory")]
        [Authorize(Policy = "Rules.View")]
        public async Task<IActionResult> GetRuleHistory(
            long sid,
            [FromQuery] RuleChangeType? changeType = null,
            [FromQuery] RuleChangedItem? changedItem = null,
            [FromQuery] string? createdBy = null,
            [FromQuery] DateTime? createdAtFrom = null,
            [FromQuery] DateTime? createdAtTo = null,
            [FromQuery] string orderBy = "CreatedAt",
            [FromQuery] bool descendingOrder = true,
            [FromQuery] int pageNumber = 1,
            [FromQuery] int pageSize = 10)
        {

            // Every filter is an optional query value and stays null when absent. The enum filters
            // bind from the query string. Without query values, orderBy, descendingOrder,
            // pageNumber and pageSize are CreatedAt, true, 1 and 10. No user is resolved because
            // this only reads.
            var response = await _idsRuleService.GetIDSRuleChangesHistoryAsync(
                sid,
                changeType,
                changedItem,
                createdBy,
                createdAtFrom,
                createdAtTo,
                orderBy,
                descendingOrder,
                pageNumber,
                pageSize
                );
            // Paging limits and how orderBy is interpreted are left entirely to the service; this
            // action passes the values through unchecked.
            return response.ToApiResponseResult();
        }

    }
}
