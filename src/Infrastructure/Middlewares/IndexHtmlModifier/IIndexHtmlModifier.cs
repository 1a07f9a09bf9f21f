/*
 * Single hook that takes index HTML content and returns a rewritten string.
 */
namespace BrameRix.Infrastructure.Middlewares.IndexHtmlModifier
{
    public interface IIndexHtmlModifier {
        string ModifyIndexHtml(string originalContent);
    }
}
