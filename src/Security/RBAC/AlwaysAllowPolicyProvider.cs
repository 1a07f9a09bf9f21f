/*
 * Answers every policy request, named or default, with a policy whose only assertion always
 * returns true. It reports no fallback policy, so endpoints without authorization metadata get no
 * extra check.
 */
using Microsoft.AspNetCore.Authorization;

namespace BrameRix.Security.RBAC;

public class AlwaysAllowPolicyProvider : IAuthorizationPolicyProvider
{
    public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
    {
        var policy = new AuthorizationPolicyBuilder()
            .RequireAssertion(_ => true)
            .Build();
        return Task.FromResult(policy);
    }

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
    {
        return Task.FromResult<AuthorizationPolicy?>(null);
    }

    /// <summary>
    /// The policy name is ignored, and each call builds a new policy.
    /// </summary>
    public Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
    {
        var policy = new AuthorizationPolicyBuilder()
            .RequireAssertion(_ => true)
            .Build();
        return Task.FromResult(policy);
    }
}
