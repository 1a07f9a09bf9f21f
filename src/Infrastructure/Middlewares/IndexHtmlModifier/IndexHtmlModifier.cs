/*
 * Rewrites the SPA index page's base href to the configured hosting path prefix, and leaves the
 * page unchanged when the prefix is null or empty.
 */
using BrameRix.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace BrameRix.Infrastructure.Middlewares.IndexHtmlModifier;

/// <summary>
/// Rewrites the SPA's base href when the application is hosted under a path prefix.
/// </summary>
public class IndexHtmlModifier : IIndexHtmlModifier
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _env;
    private readonly AppConfig _appConfig;

    public IndexHtmlModifier(IConfiguration configuration, IWebHostEnvironment env, IOptions<AppConfig> options)
    {
        _configuration = configuration;
        _env = env;
        _appConfig = options.Value;
    }

    public string ModifyIndexHtml(string originalContent)
    {
        if (!string.IsNullOrEmpty(_appConfig.Hosting.PathPrefix))
        {
            // Only the exact text <base href="/"> is replaced. A prefix of /ria gives <base
            // href="/ria/">, and a tag written any other way is left as it is.
            originalContent = originalContent.Replace("<base href=\"/\">", "<base href=\"" + _appConfig.Hosting.PathPrefix + "/\">");
        }

        return originalContent;
    }
}
