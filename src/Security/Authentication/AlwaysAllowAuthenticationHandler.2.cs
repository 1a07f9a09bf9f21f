/*
 * Authenticates every request under this scheme as the same anonymous user without reading
 * anything from the request. The principal carries only an "Id" and a "UserName" claim taken from
 * AnonymousUserData, and the result is always success.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;
using BrameRix.Services;

namespace BrameRix.Security.Authentication;

public class AlwaysAllowAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger, UrlEncoder encoder, ISystemClock clock)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder, clock)
{
    
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var claims = new[]
        {
            new Claim("Id", AnonymousUserData.Id.ToString()),
            new Claim("UserName", AnonymousUserData.UserName)
        };
        // Passing Scheme.Name as the authentication type makes the identity report IsAuthenticated
        // as true; without a type the principal would count as unauthenticated.
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
