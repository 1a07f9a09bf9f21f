/*
 * Declares user and role management: login producing a ClaimsPrincipal, listing and lookup,
 * creation, password changes, updates, status changes, deletion, permission checks, and role CRUD.
 * Update, status change and id-based delete take both the acting loggedInUserId and a
 * targetUserId. The username overloads of password change and delete take no acting user.
 */
using System.Security.Claims;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.Interfaces;

public interface IUserService
{
	Task<ServiceResponse<ClaimsPrincipal>> LoginAsync(UserLoginInputDto input);

	Task<ServiceResponse<ICollection<UserOutputDto>>> GetUsersAsync(long loggedInUserId);

	Task<ServiceResponse<UserOutputDto>> GetUserAsync(long id);

	Task<ServiceResponse<UserOutputDto>> GetLoggedInUserDetailsAsync();

	/// <summary>
	/// The log flag defaults to true, so only callers that want otherwise need to pass it.
	/// </summary>
	Task<ServiceResponse<UserOutputDto>> AddUserAsync(UserInputDto input,
		bool outputUserWasAddedLogMessage = true);

	Task<ServiceResponse<bool>> ChangeUserPasswordAsync(string username, string password);

	Task<ServiceResponse<bool>> ChangeUserPasswordAsync(long targetUserId,
		ChangeUserPasswordInputDto input);

	/// <summary>
	/// Self-service password change has its own DTO and takes the user's own id, separate from the
	/// overload keyed by targetUserId.
	/// </summary>
	Task<ServiceResponse<bool>> ChangeMyPasswordAsync(long userId,
		ChangeMyPasswordInputDto input);

	Task<ServiceResponse<bool>> UpdateUserAsync(long loggedInUserId, long targetUserId,
		UpdateUserInputDto input);

	Task<ServiceResponse<bool>> ChangeUserStatusAsync(long loggedInUserId, long targetUserId,
		UserStatus newUserStatus);

	Task<ServiceResponse<bool>> DeleteUserAsync(string username);

	Task<ServiceResponse<bool>> DeleteUserAsync(long loggedInUserId, long targetUserId);

	Task<ServiceResponse<bool>> HasPermissionAsync(long userId, string permissionToCheck);

	Task<ServiceResponse<RolesAndPermissionsOutputDto>> GetRolesAndPermissionsAsync();

	Task<ServiceResponse<bool>> AddRoleAsync(RoleInputDto input);

	Task<ServiceResponse<bool>> UpdateRoleAsync(long roleId, RoleInputDto input);

	Task<ServiceResponse<bool>> DeleteRoleAsync(long roleId);
}
