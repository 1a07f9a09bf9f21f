/*
 * Decides a PermissionRequirement for the current HTTP user. The principal must be authenticated
 * and carry an "Id" claim, which is passed to IUserService.HasPermissionAsync along with the
 * requirement's permission name. The requirement succeeds only when that call reports success, an
 * OK status and a true result. Every other outcome calls Fail, including a thrown exception.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using BrameRix.Services.Interfaces;
namespace BrameRix.Security.RBAC;

public class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly IUserService _userService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<PermissionAuthorizationHandler> _logger;

    public PermissionAuthorizationHandler(
        IUserService userService,
        IHttpContextAccessor httpContextAccessor,
        ILogger<PermissionAuthorizationHandler> logger)
    {
        _userService = userService;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        try
        {
            // The user is read from the accessor's HttpContext, not from the handler context. With
            // no current request it is null, and the check fails here.
            var user = _httpContextAccessor.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated != true)
            {
                _logger.LogDebug("User is not authenticated");
                context.Fail();
                return;
            }

            var userId = user.Claims.FirstOrDefault(c => c.Type == "Id")?.Value;
            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogWarning("User Id claim not found");
                context.Fail();
                return;
            }

            // The claim must parse as a long; a value like "abc" throws FormatException, which the
            // catch below turns into a failure.
            var hasPermission = await _userService.HasPermissionAsync(long.Parse(userId), requirement.Permission);
            if (hasPermission.Success && hasPermission.StatusCode == BrameRix.Infrastructure.ResponseHandler.ResponseStatus.Ok && hasPermission.Data)
            {
                context.Succeed(requirement);
            }
            else
            {
                _logger.LogDebug("Permission {Permission} denied for user {UserId}", requirement.Permission, userId);
                // Fail makes the whole authorization fail, even if another handler succeeds this
                // requirement.
                context.Fail();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling permission requirement, message: {Msg}", ex.Message);
            context.Fail();
        }
    }
}
