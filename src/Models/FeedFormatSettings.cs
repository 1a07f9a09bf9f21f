/*
 * How a feed's content is read. Text means one indicator or rule per line; GenericCSV reads the
 * indicator from one column, chosen by index or by name; GenericJSON reads it with a JSONPath
 * expression; Custom means a built-in parser made for that feed. Only the fields of the chosen
 * format are set.
 */
namespace BrameRix.Models;

public class FeedFormatSettings
{
    public enum FeedFormat
    {
        Text = 1,
        GenericCSV = 2,
        GenericJSON = 3,
        Custom = 4,
    }

    public enum IocColumnMappingMethod
    {
        ByColumnIndex = 1,
        ByColumnName = 2,
    }

    public FeedFormat Format { get; set; } = FeedFormat.Text;

    /// <summary>
    /// GenericCSV only: whether IocColumnIdentifier is a zero-based column index or a header name.
    /// </summary>
    public IocColumnMappingMethod? MapIocColumnBy { get; set; }

    public string? IocColumnIdentifier { get; set; }

    /// <summary>
    /// GenericJSON only.
    /// </summary>
    public string? IocJsonPath { get; set; }
}
