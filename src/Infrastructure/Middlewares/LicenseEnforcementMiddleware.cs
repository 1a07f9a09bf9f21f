/*
 * Gates /api, /integration and /exports requests on the licence state held in a shared
 * ILicenseState. Each request is first checked against a fixed set of exempt user and
 * licence-management endpoints. If the cached state has expired, one request at a time revalidates
 * it through a scoped ILicenseService. Requests that still find the licence unconfigured or
 * invalid get a 402 here and never reach the next middleware, while all others pass on.
 */
using System.Text.Json;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Infrastructure.Middlewares;

/// <summary>
/// Blocks API, integration and export requests while the license is missing or invalid,
/// revalidating the cached license state from the database when it has expired.
/// </summary>
public class LicenseEnforcementMiddleware
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly RequestDelegate _next;
    private readonly ILicenseState _licenseState;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<LicenseEnforcementMiddleware> _logger;

    public LicenseEnforcementMiddleware(RequestDelegate next, ILicenseState licenseState, IServiceProvider serviceProvider, ILogger<LicenseEnforcementMiddleware> logger)
    {
        _next = next;
        _licenseState = licenseState;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        PathString path = context.Request.Path;

        // Exemptions are checked before the prefix test, so user endpoints and the licence view,
        // update and revalidate endpoints keep working while the licence blocks everything else.
        if (IsExemptPath(path, context.Request.Method))
        {
            await _next(context);
            return;
        }

        // Paths outside these three segments, such as static SPA files, are not licence-checked at
        // all.
        if (!path.StartsWithSegments("/api") && !path.StartsWithSegments("/integration") && !path.StartsWithSegments("/exports"))
        {
            await _next(context);
            return;
        }

        if (_licenseState.NeedsRevalidation)
        {
            // A zero timeout tries the lock without waiting. The first request to see the expired
            // cache revalidates, and concurrent requests skip straight to the checks below with
            // the old state.
            bool acquired = await _licenseState.RevalidationLock.WaitAsync(0, CancellationToken.None);
            if (acquired)
            {
                try
                {
                    _logger.LogDebug("License cache expired — revalidating from the database.");
                    using IServiceScope scope = _serviceProvider.CreateScope();
                    // Middleware is created once for the app, so a scope is opened for each
                    // revalidation to resolve ILicenseService and is disposed afterwards.
                    ILicenseService licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                    // The returned bool is discarded, and the decision below reads only
                    // _licenseState.
                    await licenseService.LicenseIsValidAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during license revalidation: {Msg}", ex.Message);
                    // Errors are logged and passed to MarkInvalid rather than rethrown, so a
                    // failed revalidation does not escape as an unhandled exception from this
                    // request.
                    _licenseState.MarkInvalid("License revalidation error: " + ex.Message);
                }
                finally
                {
                    // The lock is released only on the branch that acquired it, and in finally, so
                    // an exception cannot leave revalidation locked for every later request.
                    _licenseState.RevalidationLock.Release();
                }
            }
            else
            {
                _logger.LogDebug("License revalidation already in progress on another request — proceeding with stale cache.");
            }
        }

        if (!_licenseState.IsConfigured || !_licenseState.IsValid)
        {
            _logger.LogDebug("Blocking request to {Path} — license is {Status}.", path, _licenseState.IsConfigured ? "invalid" : "not configured");

            // "Not configured" wins over "invalid". An invalid licence with no ValidationError
            // gets the generic expiry text.
            string message = !_licenseState.IsConfigured
                ? "No license key configured. Please activate your license."
                : _licenseState.ValidationError ?? "License is invalid or has expired.";

            context.Response.StatusCode = 402;

            if (IsPlainTextPath(path))
            {
                // Plain-text endpoints get a one-line body such as "#BrameRix license error: No
                // license key configured. Please activate your license."
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("#BrameRix license error: " + message, context.RequestAborted);
            }
            else
            {
                context.Response.ContentType = "application/json";
                var body = new { Success = false, StatusCode = ResponseStatus.InvalidLicense, ErrorSummary = message };
                await context.Response.WriteAsync(JsonSerializer.Serialize(body, JsonOptions), context.RequestAborted);
            }

            return;
        }

        await _next(context);
    }

    private static bool IsExemptPath(PathString path, string method)
    {
        if (path.StartsWithSegments("/api/v1/Users", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) && path.StartsWithSegments("/api/v1/Settings/getLicenseDetails", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) && path.StartsWithSegments("/api/v1/Settings/updateLicenseKey", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) && path.StartsWithSegments("/api/v1/Settings/revalidateLicense", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Export paths and four Hosts rule and IP-reputation endpoints get text errors, and every
    /// other blocked path gets JSON.
    /// </summary>
    private static bool IsPlainTextPath(PathString path)
    {
        if (path.StartsWithSegments("/exports", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (path.StartsWithSegments("/api/v1/Hosts/getrules", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/v1/Hosts/suricata/getIPrepCategories", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/v1/Hosts/suricata/getIPrepIndicators", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/v1/Hosts/suricata/getIPrepRules", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
