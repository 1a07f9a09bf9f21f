/*
 * Rewrites the base href in index.html content so it includes the configured hosting path prefix,
 * letting the front end resolve its relative URLs under that prefix.
 */
using BrameRix.Helpers;
using Microsoft.Extensions.Options;

namespace BrameRix.Infrastructure.Middlewares.IndexHtmlModifier
{
    public class IndexHtmlModifier : IIndexHtmlModifier
    {
        private readonly IConfiguration _configuration;
        private readonly IWebHostEnvironment _env;
        private readonly AppConfig _appConfig;

        public IndexHtmlModifier(IConfiguration configuration, 
            IWebHostEnvironment env, IOptions<AppConfig> options)
        {
            _configuration = configuration;
            _env = env;
            _appConfig = options.Value;
        }

        public string ModifyIndexHtml(string originalContent)
        {
            // A null or empty prefix returns the content unchanged.
            if (!string.IsNullOrEmpty(_appConfig.Hosting.PathPrefix))
            {
                // Only the exact text <base href="/"> is matched; with prefix /app it becomes
                // <base href="/app/">.
                originalContent = originalContent.Replace("<base href=\"/\">", "<base href=\"" + _appConfig.Hosting.PathPrefix + "/\">");
            }
            return originalContent;
        }
    }
}
