/*
 * Marks every requirement in the authorization context as succeeded, whoever the user is, so any
 * policy evaluated with this handler passes.
 */
using Microsoft.AspNetCore.Authorization;

namespace BrameRix.Security.RBAC;

public class AlwaysAllowAuthorizationHandler : IAuthorizationHandler
{
    public Task HandleAsync(AuthorizationHandlerContext context)
    {
        // Iterate through all the requirements and mark them as succeeded
        foreach (var requirement in context.Requirements)
        {
            context.Succeed(requirement);
        }
        return Task.CompletedTask;
    }
}
