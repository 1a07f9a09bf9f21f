/*
 * Stores a typed name and value pair attached to one indicator, with lenient conversion of the
 * attribute type to and from lowercase strings.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameRix.Models;

public class IndicatorAttribute
{
    public long Id { get; set; }

    public IndicatorAttributeType Type { get; set; }

    /// <summary>
    /// Name and Value are both stored as varchar(1024) columns, which limits their length in the
    /// database.
    /// </summary>
    [Column(TypeName = "varchar(1024)")]
    public string Name { get; set; } = null!;

    [Column(TypeName = "varchar(1024)")]
    public string Value { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public Indicator Indicator { get; set; } = null!;

    /// <summary>
    /// Lowercases the input and maps any unlisted text to Unknown without throwing, so "Date" and
    /// "date" both give Date.
    /// </summary>
    public static IndicatorAttributeType StringToIndicatorAttributeType(string typeString)
    {
        typeString = typeString.ToLower();
        return typeString switch
        {
            "string" => IndicatorAttributeType.String,
            "url" => IndicatorAttributeType.URL,
            "date" => IndicatorAttributeType.Date,
            _ => IndicatorAttributeType.Unknown,
        };
    }

    /// <summary>
    /// Any value outside String, URL and Date writes "unknown", which the parser maps back to
    /// Unknown.
    /// </summary>
    public static string GetIndicatorAttributeTypeAsString(IndicatorAttributeType type)
    {
        return type switch
        {
            IndicatorAttributeType.String => "string",
            IndicatorAttributeType.URL => "url",
            IndicatorAttributeType.Date => "date",
            _ => "unknown",
        };
    }
}
