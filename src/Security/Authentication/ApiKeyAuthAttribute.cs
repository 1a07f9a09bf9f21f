/*
 * Guards controller actions with an API key, running checks in a fixed order and stopping at the
 * first failure. First the license must be Professional or Enterprise, or the request gets 403.
 * Next the Authorization header must exist, parse, use the ApiKey scheme in any case and carry a
 * non-empty parameter. Finally that parameter must equal the Value of a stored ApiKey whose
 * IsEnabled is true. These later failures get 401. Each refusal sets context.Result to a JSON
 * PublicApiResponse, which keeps the action from running; only a full pass calls next.
 */
using System;
using System.Net.Http.Headers;
using BrameRix.Data;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Security.Authentication;

/// <summary>
/// Action filter to handle Api Key authentication to BrameRix API.
/// </summary>
public class ApiKeyAuthAttribute : Attribute, IAsyncActionFilter
{
    // Expected auth scheme name for Api Key Authorization header value           
    private const string ExpectedScheme = "ApiKey";

    /// <summary>
    /// Handles http request with Api Key authentication
    /// </summary>
    public async Task OnActionExecutionAsync(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context, Microsoft.AspNetCore.Mvc.Filters.ActionExecutionDelegate next)
    {
        // Enforce the Professional or Enterprise license for Api Key feature.
        ILicenseState _licenseState = context.HttpContext.RequestServices.GetRequiredService<ILicenseState>();
        // The license is checked before any header, so an unlicensed edition answers 403 even to
        // requests that carry no key.
        var license = _licenseState.GetLicenseType();
        if (license != LicenseType.Professional && license != LicenseType.Enterprise)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 403, "Forbidden, this feature is only available in the Professional and Enterprise licenses of BrameRix, to get a trial license or purchase a license, please visit https://vendor.example/index.html#pricing or contact support@vendor.example ."));
            // The JsonResult is given no status code of its own, so the status is written to the
            // response directly to match the body.
            context.HttpContext.Response.StatusCode = 403; // Forbidden
            return;
        }

        if (context.HttpContext.Request.Headers.TryGetValue("Authorization", out var headerValue) == false)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, missing Authorization header in request."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        // For example, "ApiKey abc123" parses to scheme "ApiKey" with parameter "abc123".
        if (AuthenticationHeaderValue.TryParse(headerValue, out var authHeader) == false)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, invalid Authorization header value in request."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }
        // "apikey abc123" passes this check, while "Bearer abc123" is refused here.
        if (ExpectedScheme.Equals(authHeader.Scheme, StringComparison.OrdinalIgnoreCase) == false)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, invalid authentication scheme used, please add 'ApiKey' to the Authorization header value, Example: 'ApiKey {your_api_key_here}'."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }

        var apiKey = authHeader.Parameter;
        // A header of just "ApiKey" parses with a null parameter and is refused here.
        if (string.IsNullOrEmpty(apiKey))
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, empty Api Key, please provide a valid Api Key to the Authorization header value, Example: 'ApiKey {your_api_key_here}'."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }

        // Validate against local Api key records 
        var _context = context.HttpContext.RequestServices.GetRequiredService<BrameRixContext>();
        // The key is looked up read-only by an exact match on Value, and the first match is used.
        var validKey = await _context.ApiKeys.AsNoTracking().Where(k => k.Value == apiKey).FirstOrDefaultAsync();


        if (validKey == null)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, invalid API Key, please provide a valid API Key."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }

        // A key that exists but is disabled gets a different message from an unknown key.
        if (validKey.IsEnabled == false)
        {
            context.Result = new Microsoft.AspNetCore.Mvc.JsonResult(new PublicApiResponse<bool>(false, 401, "Unauthorized, disabled API Key, please enable the API Key in BrameRix."));
            context.HttpContext.Response.StatusCode = 401;
            return;
        }

        // Proceed to the next middleware/controller action
        await next();
        return;
    }
}
