/*
 * Names shared by background work. HttpClientNames holds the named HTTP clients that Startup
 * registers; DefaultClient is the plain one (User-Agent header, automatic decompression), and
 * IgnoringTlsErrorsClient is the same but accepts any server certificate, for feeds set to ignore
 * TLS errors.
 */
namespace BrameRix.Constants;

public static class BackgroundJobConstants
{
    public static class HttpClientNames
    {
        public const string DefaultClient = "StandardClient";
        public const string IgnoringTlsErrorsClient = "ClientIgnoringTlsErrors";
    }
}
