/*
 * Stores a typed name/value attribute linked to an indicator, with both strings mapped to
 * varchar(1024) columns. It also converts the attribute type enum to and from lowercase text.
 */
using System.ComponentModel.DataAnnotations.Schema;
using BrameRix.Services.IntelManager.FeedCommunication;

namespace BrameRix.Models
{
    public class IndicatorAttribute
    {
        public long Id { get; set; }

        public IndicatorAttributeType Type { get; set; }
        [Column(TypeName = "varchar(1024)")]
        public string? Name { get; set; }
        [Column(TypeName = "varchar(1024)")]
        public string? Value { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public Indicator? Indicator { get; set; }

        /// <summary>
        /// Matching ignores case because of ToLower. Any other text, such as "number", maps to
        /// Unknown instead of throwing.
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
        /// Values without a named case give "unknown", which parses back as Unknown.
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
}
