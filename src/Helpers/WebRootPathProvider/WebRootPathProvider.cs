namespace BrameRix.Helpers.WebRootPathProvider
{
/// <summary>
/// Holds the web root path so that it can be injected where needed.
/// </summary>
    public class WebRootPathProvider
    {
        public string WebRootPath { get; }
        public WebRootPathProvider(string webRootPath)
        {
            WebRootPath = webRootPath;
        }
    }
}
