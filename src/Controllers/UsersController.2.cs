using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Filters;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace BrameRix.Controllers
{
	/// <summary>
	/// User and Role management endpoints.
	/// </summary>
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
		/// Logs the user in.
		/// </summary>
		/// <param name="input">The login credentials.</param>
		/// <response code="200">User has successfully logged in. It also returns if login failed.
		/// The user either entered the wrong user credentials or the account is disabled</response>
		/// <response code="422">Something is wrong with the input</response>
		[AllowAnonymous]
		[HttpPost("login")]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> LoginAsync([FromBody] UserLoginInputDto input)
		{
			// If user is logged in then return success (even when the input is wrong)
			if (HttpContext.User.Identity != null && HttpContext.User.Identity.IsAuthenticated)
			{
				_logger.LogInformation("User {UserName} is already logged in.", HttpContext.User.Claims.FirstOrDefault(c => c.Type == "UserName")?.Value);

				return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, true));
			}

			var result = await _userService.LoginAsync(input);

			if (result.StatusCode == ResponseStatus.BackendError)
				return result.ToApiResponseResult();

			// They entered the wrong credentials
			if (!result.Success)
			{
				if (result.Description != null)
					// Send also error description for "Account was disabled" message
					return Ok(new ApiResponse<bool>(result.Success, result.StatusCode, result.Description));
				else
					// Hide reasons and send generic response
					return Ok(new ApiResponse<bool>(result.Success, result.StatusCode, "Wrong user credentials."));
			}

			await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, result.Data!, new AuthenticationProperties()
			{
				IsPersistent = input.Remember
			});

			_logger.LogInformation("User {Login} logged in.", input.Login);

			return Ok(new ApiResponse<bool>(result.Success, result.StatusCode));
		}

		/// <summary>
		/// Logs the user off.
		/// </summary>
		[HttpPost("logout")]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> LogoutAsync()
		{
			await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

			_logger.LogInformation("User {UserName} logged out.", HttpContext.User.Claims.FirstOrDefault(c => c.Type == "UserName")?.Value);

			return Ok(new ApiResponse<bool>(true, ResponseStatus.Ok, true));
		}

		/// <summary>
		/// Gets a list of all users. Requires 'Users.View' permission.
		/// </summary>
		/// <response code="200">Returns the list of all users</response>
		[HttpGet]
		[Authorize("Users.View")]
		public async Task<ActionResult> GetUsersAsync()
		{
			var currentUser = await _userService.GetLoggedInUserDetailsAsync();
			if (!currentUser.Success)
				return currentUser.ToApiResponseResult();

			var result = await _userService.GetUsersAsync(currentUser.Data!.Id);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Gets the currently logged in user.
		/// </summary>
		/// <response code="200">Returns the currently logged in user</response>
		[HttpGet("getCurrentUserDetails")]
		public async Task<ActionResult> GetCurrentUserDetailsAsync()
		{
			var result = await _userService.GetLoggedInUserDetailsAsync();
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Gets the user by id. Requires 'Users.View' permission.
		/// </summary>
		/// <param name="id">The user id</param>
		/// <response code="200">Returns the user</response>
		[HttpGet("{id}")]
		[Authorize("Users.View")]
		public async Task<ActionResult> GetUserAsync(long id)
		{
			var result = await _userService.GetUserAsync(id);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Updates the user. Requires 'Users.Update' permission.
		/// </summary>
		/// <response code="200">The user was updated.</response>
		/// <response code="404">Could not find the user.</response>
		/// <response code="403">You are not allowed to update this user.</response>
		/// <response code="422">Something is wrong with the input.</response>
		[HttpPost("{targetUserId}/update")]
		[Authorize("Users.Update")]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> UpdateUserAsync(long targetUserId, UpdateUserInputDto input)
		{
			var user = await _userService.GetLoggedInUserDetailsAsync();
			if (!user.Success)
				return user.ToApiResponseResult();

			var result = await _userService.UpdateUserAsync(user.Data!.Id, targetUserId, input);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Changes local user password. Requires 'Users.Update' permission.
		/// </summary>
		/// <response code="200">The password was changed.</response>
		/// <response code="404">Could not find the user.</response>
		/// <response code="403">You are not allowed to update this user.</response>
		/// <response code="422">Something is wrong with the input.</response>
		[HttpPost("{targetUserId}/changePassword")]
		[Authorize("Users.Update")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> ChangeUserPasswordAsync(long targetUserId, ChangeUserPasswordInputDto input)
		{
			var result = await _userService.ChangeUserPasswordAsync(targetUserId, input);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Changes the currently logged in user's password
		/// </summary>
		/// <response code="200">The password was changed.</response>
		/// <response code="422">Something is wrong with the input.</response>
		[HttpPost("changeMyPassword")]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> ChangeMyPasswordAsync(ChangeMyPasswordInputDto input)
		{
			var user = await _userService.GetLoggedInUserDetailsAsync();
			if (!user.Success)
				return user.ToApiResponseResult();

			var result = await _userService.ChangeMyPasswordAsync(user.Data!.Id, input);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Enables the user. Requires 'Users.Update' permission.
		/// </summary>
		/// <response code="200">The user was enabled.</response>
		/// <response code="404">Could not find the user.</response>
		/// <response code="403">You are not allowed to update this user.</response>
		[HttpPost("{targetUserId}/enable")]
		[Authorize("Users.Update")]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> EnableUserAsync(long targetUserId)
		{
			var user = await _userService.GetLoggedInUserDetailsAsync();
			if (!user.Success)
				return user.ToApiResponseResult();

			var result = await _userService.ChangeUserStatusAsync(user.Data!.Id, targetUserId, UserStatus.Enabled);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Disables the user. Requires 'Users.Update' permission.
		/// </summary>
		/// <response code="200">The user was disabled.</response>
		/// <response code="404">Could not find the user.</response>
		/// <response code="403">You are not allowed to update this user.</response>
		[HttpPost("{targetUserId}/disable")]
		[Authorize("Users.Update")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> DisableUserAsync(long targetUserId)
		{
			var user = await _userService.GetLoggedInUserDetailsAsync();
			if (!user.Success)
				return user.ToApiResponseResult();

			var result = await _userService.ChangeUserStatusAsync(user.Data!.Id, targetUserId, UserStatus.Disabled);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Deletes the user. Requires 'Users.Delete' permission.
		/// </summary>
		/// <response code="200">The user was deleted.</response>
		/// <response code="404">Could not find the user.</response>
		/// <response code="403">You are not allowed to delete this user.</response>
		[HttpPost("{targetUserId}/delete")]
		[Authorize("Users.Delete")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> DeleteUserAsync(long targetUserId)
		{
			var user = await _userService.GetLoggedInUserDetailsAsync();
			if (!user.Success)
				return user.ToApiResponseResult();

			var result = await _userService.DeleteUserAsync(user.Data!.Id, targetUserId);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Adds the user. Requires 'Users.Create' permission.
		/// </summary>
		/// <response code="200">The user was added.</response>
		/// <response code="403">You are not allowed to add this user.</response>
		/// <response code="422">Something is wrong with the input</response>
		[HttpPost("add")]
		[Authorize("Users.Create")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> AddUserAsync(UserInputDto input)
		{
			var result = await _userService.AddUserAsync(input, true);
			return result.ToApiResponseResult();
		}

		#region Roles

		/// <summary>
		/// Gets a list of all roles and user counts. Requires 'Roles.View' permission.
		/// </summary>
		/// <response code="200">Returns the list of all roles and user counts</response>
		[HttpGet("getRolesAndPermissions")]
		[Authorize("Roles.View")]
		public async Task<ActionResult> GetRolesAndPermissionsAsync()
		{
			var result = await _userService.GetRolesAndPermissionsAsync();
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Adds the role. Requires 'Roles.Create' permission.
		/// </summary>
		/// <response code="200">The role was added.</response>
		/// <response code="403">You are not allowed to add this role.</response>
		/// <response code="422">Something is wrong with the input</response>
		[HttpPost("addRole")]
		[Authorize("Roles.Create")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> AddRoleAsync(RoleInputDto input)
		{
			var result = await _userService.AddRoleAsync(input);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Updates the role. Requires 'Roles.Update' permission.
		/// </summary>
		/// <response code="200">The role was updated.</response>
		/// <response code="404">Could not find the role.</response>
		/// <response code="403">You are not allowed to update this role.</response>
		/// <response code="422">Something is wrong with the input.</response>
		[HttpPost("updateRole/{roleId}")]
		[Authorize("Roles.Update")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> UpdateRoleAsync(long roleId, RoleInputDto input)
		{
			var result = await _userService.UpdateRoleAsync(roleId, input);
			return result.ToApiResponseResult();
		}

		/// <summary>
		/// Deletes the role. Requires 'Roles.Delete' permission.
		/// </summary>
		/// <response code="200">The role was deleted.</response>
		/// <response code="404">Could not find the role.</response>
		/// <response code="403">You are not allowed to delete this role.</response>
		[HttpPost("deleteRole/{roleId}")]
		[Authorize("Roles.Delete")]
		[PreventInDemoMode]
		[PreventWhenAuthenticationDisabled]
		public async Task<ActionResult> DeleteRoleAsync(long roleId)
		{
			var result = await _userService.DeleteRoleAsync(roleId);
			return result.ToApiResponseResult();
		}

		#endregion
	}
}
