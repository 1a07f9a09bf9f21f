/*
 * One recorded download failure of a feed: when it happened, a shortened message, the HTTP status
 * and page when known, the exception type name and where it happened. A feed keeps its most recent
 * ones in one JSON column.
 */
namespace BrameRix.Models;

public class FeedErrorMessage
{
    public DateTime Timestamp { get; set; }

    public string? Message { get; set; }

    public int? HttpStatus { get; set; }

    public int? Page { get; set; }

    public string? ExceptionType { get; set; }

    public string? Context { get; set; }
}
