/*
 * Accepts a value whose text parses exactly as one of three ISO 8601 shapes: a bare date, a date
 * with hours and minutes, or a date with seconds and up to seven fractional digits. Both time
 * forms take an optional offset or Z through K. Null or empty text passes, so this attribute does
 * not make a field required.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace BrameRix.Security.Validation;

public class IsIso8601DateTimeAttribute : ValidationAttribute
{
    private static readonly string[] Iso8601Formats =
    {
        "yyyy-MM-dd",
        "yyyy-MM-dd'T'HH:mmK",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
    };
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null || string.IsNullOrEmpty(value.ToString()))
            return ValidationResult.Success;

        // attempt to parse de date using ISO 8601 standard
        if (DateTimeOffset.TryParseExact(value.ToString(), Iso8601Formats, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            return ValidationResult.Success;

        return new ValidationResult($"The field {validationContext.DisplayName} must be a valid ISO 8601 datetime string.");
    }
}
