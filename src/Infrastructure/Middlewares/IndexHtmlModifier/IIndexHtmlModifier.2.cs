/*
 * Declares one method that takes the original index HTML text and returns modified text.
 */
namespace BrameRix.Infrastructure.Middlewares.IndexHtmlModifier
{
	public interface IIndexHtmlModifier
	{
		string ModifyIndexHtml(string originalContent);
	}
}
