/*
 * Guards a controller action with checks run in a fixed order. The license must be Professional or
 * Enterprise. The request must carry an Authorization header of the form "ApiKey <key>", and that
 * key must match a stored, enabled API key. The first failing check sets a JSON PublicApiResponse
 * as context.Result plus the matching HTTP status and returns without calling next, so the action
 * never runs. Because the license is checked first, an unlicensed instance answers 403 even to a
 * valid key.
 */
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;

namespace BrameRix.Security.Authentication;

public class ApiKeyAuthAttribute : Attribute, IAsyncActionFilter
{
    private const string ExpectedScheme = "ApiKey";
    
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Services come from RequestServices per request, since an attribute instance is not built
        // through dependency injection.
        var licenseService = context.HttpContext.RequestServices.GetRequiredService<ILicenseService>();
        var licenseType = await licenseService.GetLicenseTypeAsync();

        if (licenseType.Data != LicenseType.Professional && licenseType.Data != LicenseType.Enterprise)
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 403, 
                "Forbidden, this feature is only available in the Professional and Enterprise licenses of " +
                "BrameRix, to get a trial license or purchase a license, please visit " +
                "https://vendor.example/index.html#pricing or contact support@vendor.example ."));
            context.HttpContext.Response.StatusCode = 403;
            return;
        }
        
        // Check authorization header
        if (!context.HttpContext.Request.Headers.TryGetValue("Authorization", out var authHeader))
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, missing Authorization header in request."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        
        // Ensure proper format
        if (!AuthenticationHeaderValue.TryParse(authHeader, out var headerValue))
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, invalid Authorization header value in request."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        
        // The scheme comparison ignores case, so "apikey abc123" passes while "Bearer abc123" is
        // rejected.
        if (!ExpectedScheme.Equals(headerValue.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, invalid authentication scheme used, please add 'ApiKey' to the Authorization " +
                     "header value, Example: 'ApiKey {your_api_key_here}'."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        
        var apiKey = headerValue.Parameter;
        
        // A header of just "ApiKey" parses with a null parameter, which is caught here before any
        // database query.
        if (string.IsNullOrEmpty(apiKey))
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, empty Api Key, please provide a valid Api Key to the Authorization header " +
                     "value, Example: 'ApiKey {your_api_key_here}'."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        
        var ctx = context.HttpContext.RequestServices.GetRequiredService<BrameRixContext>();
        // The key must equal the Value of a stored ApiKeys row; AsNoTracking keeps this read-only
        // lookup out of the change tracker, and no match yields null.
        var key = await ctx.ApiKeys.AsNoTracking().Where(k => k.Value == apiKey).FirstOrDefaultAsync();
        
        if (key is null)
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, invalid API Key, please provide a valid API Key."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        
        if(!key.IsEnabled)
        {
            context.Result = new JsonResult(new PublicApiResponse<bool>(false, 
                401, "Unauthorized, disabled API Key, please enable the API Key in BrameRix."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }

        
        // Reached only when every check passed; invoking next runs the action.
        await next.Invoke();
    }

    
}
