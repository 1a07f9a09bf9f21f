/*
 * Supplies authorization policies that pass for any caller: the default policy and every named
 * policy hold a single assertion that returns true, and no fallback policy is given.
 */
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;

namespace BrameRix.Security.RBAC
{
    public class AlwaysAllowPolicyProvider : IAuthorizationPolicyProvider
    {
        public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
        {
            return Task.FromResult(new AuthorizationPolicyBuilder()
                .RequireAssertion(_ => true)
                .Build());
        }

        public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
        {
            // Null means endpoints without authorization metadata get no fallback policy applied.
            return Task.FromResult<AuthorizationPolicy?>(null);
        }

        public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            // Ignores policyName; each call builds a new pass-all policy.
            return Task.FromResult<AuthorizationPolicy?>(new AuthorizationPolicyBuilder()
                .RequireAssertion(_ => true)
                .Build());
        }
    }
}
