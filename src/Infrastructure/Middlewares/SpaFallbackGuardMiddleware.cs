/*
 * Passes on only GET or HEAD requests for non-backend paths, which the SPA can serve. Any other
 * method, or any request under a backend prefix that reaches here, gets a 404. Backend paths also
 * get a camel-case JSON body naming the method and path, while other rejected requests get an
 * empty 404.
 */
using System.Text.Json;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BrameRix.Infrastructure.Middlewares;

/// <summary>
/// Returns 404 for unrouted backend requests and non-GET/HEAD requests instead of letting them fall through to the SPA default page.
/// </summary>
public class SpaFallbackGuardMiddleware
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Prefixes are matched by whole segments and ignoring case, so /API/v1 and /swagger/index.html
    /// match but /apiary does not.
    /// </summary>
    private static readonly string[] BackendPathPrefixes = new string[] { "/api", "/integration", "/exports", "/ApiDocs", "/swagger" };

    private readonly RequestDelegate _next;
    private readonly ILogger<SpaFallbackGuardMiddleware> _logger;

    public SpaFallbackGuardMiddleware(RequestDelegate next, ILogger<SpaFallbackGuardMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        PathString path = context.Request.Path;
        string method = context.Request.Method;
        bool isBackendPath = IsBackendPath(path);

        // For example, GET /clusters passes on, POST /clusters gets an empty 404, and GET
        // /api/v1/unknown gets the JSON 404.
        if (IsSpaServableMethod(method) && !isBackendPath)
        {
            await _next(context);
            return;
        }

        _logger.LogDebug("Returning 404 for unrouted request {Method} {Path} instead of falling through to the SPA default page.", method, path);
        context.Response.StatusCode = 404;

        if (isBackendPath)
        {
            context.Response.ContentType = "application/json";
            // ErrorSummary reads like "No endpoint matches DELETE /api/v1/x." using the request's
            // own method and path.
            var body = new { Success = false, StatusCode = ResponseStatus.NotFound, ErrorSummary = $"No endpoint matches {method} {path}." };
            await context.Response.WriteAsync(JsonSerializer.Serialize(body, JsonOptions), context.RequestAborted);
        }
    }

    private static bool IsSpaServableMethod(string method)
    {
        return HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
    }

    private static bool IsBackendPath(PathString path)
    {
        foreach (string prefix in BackendPathPrefixes)
        {
            if (path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
