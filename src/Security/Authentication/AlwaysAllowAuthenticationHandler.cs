/*
 * Authenticates every request without reading it. It issues a ticket whose identity carries the
 * "Id" and "UserName" claims from AnonymousUserData. The identity is built with the scheme name as
 * its authentication type, so IsAuthenticated is true. As a result, PermissionAuthorizationHandler
 * parses that Id and checks its permissions.
 */
using Microsoft.AspNetCore.Authentication;
using System.Security.Claims;
using System.Text.Encodings.Web;
using BrameRix.Services;

namespace BrameRix.Security.Authentication;

public class AlwaysAllowAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public AlwaysAllowAuthenticationHandler(
        Microsoft.Extensions.Options.IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock)
        : base(options, logger, encoder, clock)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var claims = new[]
        {
            new Claim("Id", AnonymousUserData.Id.ToString()),
            new Claim("UserName", AnonymousUserData.UserName)
        };

        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
