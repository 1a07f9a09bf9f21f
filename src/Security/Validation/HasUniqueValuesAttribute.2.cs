/*
 * Fails a string collection if any two entries are equal after trimming, and lists each repeated
 * value once, joined by commas. A null or non-string collection fails, and an empty one passes.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

/// <summary>
/// Custom validator to ensure that an ICollection&lt;string&gt; doesn't have entries with the same values twice
/// </summary>
public class HasUniqueValuesAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is ICollection<string> values)
        {
            // Trimming before grouping makes "x" and " x " duplicates, reported as "x". Two null
            // entries also form one group, which prints as an empty item.
            var duplicates = values
                .GroupBy(h => h?.Trim())
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToList();

            if (duplicates?.Count > 0)
                return new ValidationResult("duplicate values sent: " + string.Join(",", duplicates));
        }
        else
        {
            return new ValidationResult("invalid values type sent, field should be an array of strings");
        }

        return ValidationResult.Success;
    }
}
