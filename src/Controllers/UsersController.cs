/*
 * Exposes user and role administration, along with cookie sign-in and sign-out, under
 * api/v1/Users. Every action delegates to IUserService and turns the returned service response
 * into an HTTP result through ToApiResponseResult. Actions that act on behalf of the caller first
 * resolve the logged-in user's details and pass that Id as the acting user. If this lookup fails,
 * its failure is returned as is and the main operation is never attempted. Authorization policies
 * and the PreventInDemoMode and PreventWhenAuthenticationDisabled filters run before an action
 * body.
 */
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Filters;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BrameRix.Controllers
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [Authorize]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class UsersController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly ILogger<UsersController> _logger;

        public UsersController(IUserService userService, ILogger<UsersController> logger)
        {
            _userService = userService;
            _logger = logger;
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize so that unauthenticated callers can
        /// reach login.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("login")]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> LoginAsync([FromBody] UserLoginInputDto input)
        {
            // An already authenticated caller gets success without its credentials being checked
            // again and without a new cookie being issued.
            if (HttpContext.User.Identity != null && HttpContext.User.Identity.IsAuthenticated)
            {
                _logger.LogInformation("User {UserName} is already logged in.",
                    HttpContext.User.Claims.FirstOrDefault(c => c.Type == "UserName")?.Value);
                return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, true));
            }

            var response = await _userService.LoginAsync(input);

            // Only backend errors keep their own HTTP mapping. Any other failure is wrapped in a
            // 200 OK, so the client has to read the status and error summary inside the payload. A
            // generic credentials message stands in when the service gives no summary.
            if (response.StatusCode == ResponseStatus.BackendError)
                return response.ToApiResponseResult();
            if (!response.Success)
            {
                if (response.ErrorSummary != null)
                    return Ok(new ApiResponse<bool>(response.Success, response.StatusCode, response.ErrorSummary));
                else
                    return Ok(new ApiResponse<bool>(response.Success, response.StatusCode, "Wrong user credentials."));
            }

            // The service's Data is the principal written into the auth cookie. Remember decides
            // whether the cookie persists across browser sessions or is a session cookie.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, response.Data,
                new AuthenticationProperties
                {
                    IsPersistent = input.Remember
                });
            // The submitted login is logged here, because the current request's User is still the
            // anonymous principal.
            _logger.LogInformation("User {Login} logged in.", input.Login);

            return Ok(new ApiResponse<bool>(response.Success, response.StatusCode));
        }

        [HttpPost("logout")]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> LogoutAsync()
        {
            // Signing out removes the cookie from the response. HttpContext.User for this request
            // still holds the claims it was authenticated with, so the user name can still be
            // logged afterwards.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            _logger.LogInformation("User {UserName} logged out.",
                HttpContext.User.Claims.FirstOrDefault(c => c.Type == "UserName")?.Value);

            return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, true));
        }

        [HttpGet]
        [Authorize(Policy = "Users.View")]
        public async Task<ActionResult> GetUsersAsync()
        {
            // The caller's own Id is passed to GetUsersAsync alongside the listing request.
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            var response = await _userService.GetUsersAsync(loggedInUserResponse.Data.Id);

            return response.ToApiResponseResult();
        }

        /// <summary>
        /// No policy is applied beyond authentication, so any signed-in user can read their own
        /// details.
        /// </summary>
        [HttpGet("getCurrentUserDetails")]
        public async Task<ActionResult> GetCurrentUserDetailsAsync()
        {
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();

            return loggedInUserResponse.ToApiResponseResult();
        }

        [HttpGet("{id}")]
        [Authorize(Policy = "Users.View")]
        public async Task<ActionResult> GetUserAsync(long id)
        {
            // The id comes from the route, and no caller lookup is made before reading the user.
            var response = await _userService.GetUserAsync(id);

            return response.ToApiResponseResult();
        }

        [HttpPost("{targetUserId}/update")]
        [Authorize(Policy = "Users.Update")]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> UpdateUserAsync(long targetUserId, UpdateUserInputDto input)
        {
            // Both the acting user's Id and the target Id reach the service, so it can judge the
            // change by who is making it.
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            var response = await _userService.UpdateUserAsync(loggedInUserResponse.Data.Id, targetUserId, input);

            return response.ToApiResponseResult();
        }

        [HttpPost("{targetUserId}/changePassword")]
        [Authorize(Policy = "Users.Update")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> ChangeUserPasswordAsync(long targetUserId, ChangeUserPasswordInputDto input)
        {
            // Unlike the caller-scoped actions, only the target Id and the input are passed,
            // without resolving the acting user. This action is also blocked in demo mode.
            var response = await _userService.ChangeUserPasswordAsync(targetUserId, input);

            return response.ToApiResponseResult();
        }

        [HttpPost("changeMyPassword")]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> ChangeMyPasswordAsync(ChangeMyPasswordInputDto input)
        {
            // The target is always the caller, taken from the resolved details rather than from
            // the route, so only authentication is needed.
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            var response = await _userService.ChangeMyPasswordAsync(loggedInUserResponse.Data.Id, input);

            return response.ToApiResponseResult();
        }

        [HttpPost("{targetUserId}/enable")]
        [Authorize(Policy = "Users.Update")]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> EnableUserAsync(long targetUserId)
        {
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            // Enabling shares ChangeUserStatusAsync with disabling. Only disabling is blocked in
            // demo mode.
            var response = await _userService.ChangeUserStatusAsync(loggedInUserResponse.Data.Id, targetUserId, UserStatus.Enabled);

            return response.ToApiResponseResult();
        }

        [HttpPost("{targetUserId}/disable")]
        [Authorize(Policy = "Users.Update")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> DisableUserAsync(long targetUserId)
        {
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            // The acting user's Id is passed so the service sees who is disabling whom.
            var response = await _userService.ChangeUserStatusAsync(loggedInUserResponse.Data.Id, targetUserId, UserStatus.Disabled);

            return response.ToApiResponseResult();
        }

        [HttpPost("{targetUserId}/delete")]
        [Authorize(Policy = "Users.Delete")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> DeleteUserAsync(long targetUserId)
        {
            var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
            if (!loggedInUserResponse.Success)
                return loggedInUserResponse.ToApiResponseResult();

            // Deletion requires the separate Users.Delete policy and is blocked in demo mode.
            var response = await _userService.DeleteUserAsync(loggedInUserResponse.Data.Id, targetUserId);

            return response.ToApiResponseResult();
        }

        [HttpPost("add")]
        [Authorize(Policy = "Users.Create")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> AddUserAsync(UserInputDto input)
        {
            // The second argument to AddUserAsync is always true here. No caller lookup is made.
            var response = await _userService.AddUserAsync(input, true);

            return response.ToApiResponseResult();
        }

        [HttpGet("getRolesAndPermissions")]
        [Authorize(Policy = "Roles.View")]
        public async Task<ActionResult> GetRolesAndPermissionsAsync()
        {
            // This is read-only and guarded only by Roles.View, so it stays available in demo
            // mode.
            var response = await _userService.GetRolesAndPermissionsAsync();

            return response.ToApiResponseResult();
        }

        [HttpPost("addRole")]
        [Authorize(Policy = "Roles.Create")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> AddRoleAsync(RoleInputDto input)
        {
            // Roles.Create and the demo-mode filter gate this action, and the input goes straight
            // to the service.
            var response = await _userService.AddRoleAsync(input);

            return response.ToApiResponseResult();
        }

        [HttpPost("updateRole/{roleId}")]
        [Authorize(Policy = "Roles.Update")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> UpdateRoleAsync(long roleId, RoleInputDto input)
        {
            // The role to change is taken from the route and the new values from the body.
            var response = await _userService.UpdateRoleAsync(roleId, input);

            return response.ToApiResponseResult();
        }

        [HttpPost("deleteRole/{roleId}")]
        [Authorize(Policy = "Roles.Delete")]
        [PreventInDemoMode]
        [PreventWhenAuthenticationDisabled]
        public async Task<ActionResult> DeleteRoleAsync(long roleId)
        {
            // Only the route's roleId is passed, and the service response is returned unchanged.
            var response = await _userService.DeleteRoleAsync(roleId);

            return response.ToApiResponseResult();
        }
    }
}
