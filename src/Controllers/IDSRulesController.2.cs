/*
 * Exposes the IDS rule API under api/v1/IDSRules: bulk file import, status changes, deletion, rule
 * and change-history queries, deployment templates, categories and per-rule edits. Every endpoint
 * needs an authenticated caller, and each action adds its own Rules.View, Rules.Create,
 * Rules.Update or Rules.Delete policy. Most write actions first resolve the logged-in user through
 * IUserService and return that failed response unchanged if lookup fails; otherwise they pass the
 * user name to IIDSRuleService as the acting user. Every action ends by turning the service's
 * ServiceResponse into an HTTP result with ToApiResponseResult, and the controller keeps no state
 * beyond its injected services.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name minus "Controller", so routes start with
    /// api/v1/IDSRules; the class-level JSON Consumes applies unless an action overrides it.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class IDSRulesController : ControllerBase
    {
        /// <summary>
        /// Does the rule work for every endpoint; the controller only validates input, resolves the
        /// user and maps the result.
        /// </summary>
        private readonly IIDSRuleService _idsRuleService;
        /// <summary>
        /// Supplies the logged-in user's details, whose UserName becomes the acting user and whose
        /// Email may go into a default source name.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Of all the actions here, only the bulk import uses the context directly, to load the
        /// deployment template before calling the service.
        /// </summary>
        private readonly Data.BrameRixContext _dbcontext;

        /// <summary>
        /// All three dependencies come from dependency injection for each request; nothing else is
        /// set up.
        /// </summary>
        public IDSRulesController(IIDSRuleService idsRuleService, IUserService userService, Data.BrameRixContext dbcontext)
        {
            _idsRuleService = idsRuleService;
            _userService = userService;
            _dbcontext = dbcontext;
        }

        /// <summary>
        /// Overrides the class-level JSON Consumes with multipart/form-data so uploaded files and
        /// form fields bind into the input DTO.
        /// </summary>
        [HttpPost("bulkimport")]
        [Consumes("multipart/form-data")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> ImportRulesFromFileAsync([FromForm] ImportRulesFromFileInputDto input)
        {
            // The user is resolved before any input checks, so a failed lookup returns that
            // response even when the input is also invalid.
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            // Stays null for every mode other than Custom, and the service then receives null for
            // the template.
            IdsRuleDeploymentTemplate? deploymentTemplate = null;
            // If Custom Deployment Mode, check if Deployment Template is valid
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                // An Id of zero or less counts as no template, so the caller gets 400 without a
                // database query.
                if (input.DeploymentTemplate == null || input.DeploymentTemplate.Id <= 0)
                {
                    return BadRequest(new ApiResponse<ImportRulesFromFileOutputDto>(false, ResponseStatus.BadRequest, "Deployment Template is required when Deployment Mode is set to Custom"));
                }

                // Loads the full template entity by Id so the service gets the stored template,
                // not the caller's DTO; AsNoTracking means this context does not track the loaded
                // instance.
                deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == input.DeploymentTemplate.Id);
                if (deploymentTemplate == null)
                {
                    // A positive Id with no matching row gives 404 and names the requested Id in
                    // the message.
                    return NotFound(new ApiResponse<ImportRulesFromFileOutputDto>(false, ResponseStatus.NotFound, $"Deployment template with ID {input.DeploymentTemplate.Id} was not found"));
                }
            }

            // Filled by one of the two branches below before it is passed to the service.
            string? sourceName;
            // Prioritize the given category (aka SourceName), and only if null then use the person uploading as a source
            if (string.IsNullOrWhiteSpace(input.SourceName))
            {
                // Without an email the source is just the UserName; with one it becomes "UserName
                // (Email)".
                sourceName = string.IsNullOrEmpty(loggedInUser.Data.Email) 
                    ? loggedInUser.Data.UserName 
                    : $"{loggedInUser.Data.UserName} ({loggedInUser.Data.Email})";
            }
            else
            {
                // A non-blank caller value is kept as given, with no trimming.
                sourceName = input.SourceName;
            }

            // Named arguments pass the three status choices and the old-revision flag unchanged;
            // requestUserName is always the caller's UserName, while sourceName may be a
            // caller-supplied category.
            ServiceResponse<ImportRulesFromFileOutputDto> response = await _idsRuleService.ImportRulesFromFileAsync(
                files: input.Files,
                statusForNewRule: input.StatusForNewRule,
                statusForNewRuleRev: input.StatusForNewRuleRev,
                statusForCurrentRuleRev: input.StatusForCurrentRuleRev,
                importOldRuleRev: input.ImportOldRuleRev,
                sourceName: sourceName,
                deploymentMode: input.DeploymentMode,
                deploymentTemplate: deploymentTemplate,
                requestUserName: loggedInUser.Data.UserName);

            // Service success or failure, including its status, becomes the HTTP response here.
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Enable, disable, expire and review share this shape and call the same
        /// SetRuleStatusAsync, differing only in the SignatureStatus value passed.
        /// </summary>
        [HttpPost("enableRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> EnableRuleAsync(IDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            // The target rules come from the input DTO; the service applies Enabled and records
            // the acting user.
            ServiceResponse<bool> response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Enabled, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }


        /// <summary>
        /// Same flow as enable, with Disabled as the target status.
        /// </summary>
        [HttpPost("disableRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> DisableRuleAsync(IDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Disabled, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }


        /// <summary>
        /// Same flow as enable, with Expired as the target status.
        /// </summary>
        [HttpPost("expireRule")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ExpireRuleAsync(IDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Expired, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Same flow as enable, with Review as the target status.
        /// </summary>
        [HttpPost("setStatusToReview")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> SetRuleStatusToReviewAsync(IDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.SetRuleStatusAsync(input, SignatureStatus.Review, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Uses the same action DTO as the status endpoints but needs the Rules.Delete policy, not
        /// Rules.Update.
        /// </summary>
        [HttpPost("delete")]
        [Authorize(Policy = "Rules.Delete")]
        public async Task<ActionResult> DeleteRuleAsync(IDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            // The acting user's name goes to the service with the rules to delete.
            ServiceResponse<bool> response = await _idsRuleService.DeleteRuleAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// A read over POST whose filter comes from the JSON body; no user lookup is done, so no
        /// user name reaches the service.
        /// </summary>
        [HttpPost("getRules")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRulesAsync(GetIDSRulesInputDto input)
        {
            ServiceResponse<GetIDSRulesOutputDto> response = await _idsRuleService.GetIDSRulesAsync(input);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Takes no input and does no user lookup; the service builds the summary.
        /// </summary>
        [HttpGet("stats")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRulesStatsAsync()
        {
            ServiceResponse<GetIDSRulesStatsOutputDto> response = await _idsRuleService.GetIDSRulesStatsAsync();
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Lists the templates the service reports as available, with no input.
        /// </summary>
        [HttpGet("deploymentTemplates")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetAvailableIdsRuleDeploymentTemplatesAsync()
        {
            ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>> response = await _idsRuleService.GetAvailableIdsRuleDeploymentTemplatesAsync();
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// templateId is bound from the route as a long; a segment that is not a number fails
        /// binding, and the ApiController attribute then answers 400.
        /// </summary>
        [HttpGet("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIdsRuleDeploymentTemplateAsync(long templateId)
        {
            ServiceResponse<IdsRuleDeploymentTemplateOutputDto> response = await _idsRuleService.GetIdsRuleDeploymentTemplateAsync(templateId);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Creating a template needs Rules.Create, and the caller's name is passed as its creator.
        /// </summary>
        [HttpPost("deploymentTemplates")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> CreateIdsRuleDeploymentTemplateAsync(CreateIdsRuleDeploymentTemplateInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<IdsRuleDeploymentTemplateOutputDto> response = await _idsRuleService.CreateIdsRuleDeploymentTemplateAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// The template Id comes from the route and the new values from the body; both go to the
        /// service with the acting user.
        /// </summary>
        [HttpPut("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> UpdateIdsRuleDeploymentTemplateAsync(long templateId, UpdateIdsRuleDeploymentTemplateInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<IdsRuleDeploymentTemplateOutputDto> response = await _idsRuleService.UpdateIdsRuleDeploymentTemplateAsync(templateId, input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Deletes by route Id with the acting user's name; a missing template is handled by the
        /// service's response.
        /// </summary>
        [HttpDelete("deploymentTemplates/{templateId}")]
        [Authorize(Policy = "Rules.Delete")]
        public async Task<ActionResult> DeleteIdsRuleDeploymentTemplateAsync(long templateId)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.DeleteIdsRuleDeploymentTemplateAsync(templateId, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Category add and delete do no user lookup, so the service gets only the category DTO.
        /// </summary>
        [HttpPost("addNewCategory")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> AddNewCategoryAsync(CategoryInputDto input)
        {
            ServiceResponse<bool> response = await _idsRuleService.AddNewCategoryAsync(input);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Needs Rules.Delete; like add, no acting user is passed.
        /// </summary>
        [HttpPost("deleteCategory")]
        [Authorize(Policy = "Rules.Delete")]
        public async Task<ActionResult> DeleteCategoryAsync(CategoryInputDto input)
        {
            ServiceResponse<bool> response = await _idsRuleService.DeleteCategoryAsync(input);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Moves rules to another category, recording the acting user.
        /// </summary>
        [HttpPost("changeCategory")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesCategoryAsync(ChangeIDSRulesCategoryInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.ChangeIDSRulesCategoryAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Changes the rules' action value, with the acting user passed along.
        /// </summary>
        [HttpPost("changeAction")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.ChangeIDSRulesActionAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Updates deployment settings for the rules in the DTO, with the acting user.
        /// </summary>
        [HttpPost("changeDeploymentSettings")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.ChangeIdsRulesDeploymentSettingsAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Attribute routing ranks literal segments such as stats and deploymentTemplates above
        /// this {id} parameter, so those GETs never reach this action.
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Policy = "Rules.View")]
        public async Task<ActionResult> GetIDSRuleAsync(long id)
        {
            ServiceResponse<IDSRuleOutputDto> response = await _idsRuleService.GetIDSRuleAsync(id);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// The rule Id comes from the route and the changes from the body.
        /// </summary>
        [HttpPost("{ruleId}/update")]
        [Authorize(Policy = "Rules.Update")]
        public async Task<ActionResult> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }

            ServiceResponse<bool> response = await _idsRuleService.UpdateIDSRuleAsync(ruleId, input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Fills in the same default source name as the bulk import but writes it back onto the
        /// input DTO before the service call.
        /// </summary>
        [HttpPost("new")]
        [Authorize(Policy = "Rules.Create")]
        public async Task<ActionResult> AddNewIDSRuleAsync(NewIDSRuleInputDto input)
        {
            ServiceResponse<UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUser.Success)
            {
                return loggedInUser.ToApiResponseResult();
            }
            // Built for every request, even when the caller already gave a source name and it goes
            // unused.
            string buildSourceName;
            if (string.IsNullOrEmpty(loggedInUser.Data.Email))
            {
                buildSourceName = loggedInUser.Data.UserName;
            }
            else
            {
                buildSourceName = $"{loggedInUser.Data.UserName} ({loggedInUser.Data.Email})";
            }
            // A blank or whitespace-only SourceName is replaced; for example, an empty value from
            // a user with no email becomes that user's UserName.
            input.SourceName = string.IsNullOrWhiteSpace(input.SourceName) ? buildSourceName : input.SourceName;

            ServiceResponse<IDSRuleOutputDto> response = await _idsRuleService.AddNewIDSRuleAsync(input, loggedInUser.Data.UserName);
            return response.ToApiResponseResult();
        }

        /// <summary>
        /// Returns IActionResult, unlike the other actions; sid is the route Id and every filter is
        /// an optional query parameter, left null when absent.
        /// </summary>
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
            // Arguments go through in order with no checks here; when only sid is given, the
            // service gets page 1 of 10 entries ordered by CreatedAt descending.
            ServiceResponse<IdsRuleChangesHistoryOutputDto> response = await _idsRuleService.GetIDSRuleChangesHistoryAsync(
                sid,
                changeType,
                changedItem,
                createdBy,
                createdAtFrom,
                createdAtTo,
                orderBy,
                descendingOrder,
                pageNumber,
                pageSize);
            // Paging, filter and ordering errors come back through the service response.
            return response.ToApiResponseResult();
        }
    }
}
