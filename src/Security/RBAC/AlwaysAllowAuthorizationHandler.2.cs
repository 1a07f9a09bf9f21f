/*
 * Marks every requirement in each authorization context as succeeded, whatever the user or
 * resource, and returns at once without awaiting anything.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

using BrameRix.Services.Interfaces;
using BrameRix.Infrastructure.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BrameRix.Security.RBAC
{
    public class AlwaysAllowAuthorizationHandler : IAuthorizationHandler
    {
        public Task HandleAsync(AuthorizationHandlerContext context)
        {
            // Walks the full Requirements set; Succeed only removes an entry from the pending set,
            // so the loop never changes the collection it iterates.
            foreach (var requirement in context.Requirements)
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
