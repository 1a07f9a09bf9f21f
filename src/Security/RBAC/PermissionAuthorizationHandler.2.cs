/*
 * Decides permission requirements by asking the user service whether the current request's user
 * holds the permission named in the requirement. The user comes from the HTTP context accessor,
 * and its numeric id from the claim of type "Id". The requirement succeeds only when the service
 * call reports success, an OK status and a true result. Every other path, including any exception,
 * fails the context.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

using BrameRix.Services.Interfaces;
using BrameRix.Infrastructure.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BrameRix.Security.RBAC
{
    public class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly IUserService _userService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<PermissionAuthorizationHandler> _logger;

        public PermissionAuthorizationHandler(IUserService userService, IHttpContextAccessor httpContextAccessor, ILogger<PermissionAuthorizationHandler> logger)
        {
            _userService = userService;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            try
            {
                // Reads the principal from the current HttpContext rather than context.User; with
                // no HttpContext the user is null and the next check fails.
                var user = _httpContextAccessor.HttpContext?.User;
                if (user?.Identity?.IsAuthenticated != true)
                {
                    _logger.LogDebug("User is not authenticated");
                    context.Fail();
                    return;
                }

                // Only the first claim of type "Id" is used, and it must be a numeric string for
                // long.Parse below; otherwise the FormatException lands in the catch and the check
                // fails.
                var userId = user.Claims.FirstOrDefault(c => c.Type == "Id")?.Value;

                if (string.IsNullOrEmpty(userId))
                {
                    _logger.LogWarning("User Id claim not found");
                    context.Fail();
                    return;
                }

                var result = await _userService.HasPermissionAsync(long.Parse(userId), requirement.Permission);

                // All three conditions must hold, so a successful call whose Data is false, or any
                // non-OK status, counts as a denial.
                if (result.Success && result.StatusCode == Infrastructure.ResponseHandler.ServiceStatusType.OK && result.Data)
                {
                    _logger.LogTraceIfDebugBuild("Permission {Permission} granted to user {UserId}", requirement.Permission, userId);
                    context.Succeed(requirement);
                }
                else
                {
                    _logger.LogDebug("Permission {Permission} denied for user {UserId}", requirement.Permission, userId);
                    // Fail marks the whole authorization as failed, even if another handler
                    // succeeds this requirement.
                    context.Fail();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error handling permission requirement, message: {Msg}", e.Message);
                context.Fail();
            }
        }
    }
}
