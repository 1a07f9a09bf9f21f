/*
 * Checks that a collection has no missing entries. A string collection fails on null or
 * whitespace-only items, and any other non-generic ICollection fails only on null items. A null or
 * non-collection value fails with a fixed type message, while item failures report the attribute's
 * ErrorMessage.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

/// <summary>
/// Custom validator to ensure that an ICollection&lt;string&gt; doesn't have empty entries(nulls or empty strings) in there
/// </summary>
public class HasNoNullValuesAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
            return new ValidationResult("invalid values type sent, field should be an array type.");

        // Handle ICollection<string>
        if (value is ICollection<string> stringCollection)
        {
            // Trim makes whitespace count as empty, so { "a", " " } fails just like { "a", null }.
            if (stringCollection.Any(x => x == null || x?.Trim() == ""))
                return new ValidationResult(ErrorMessage);
        }
        else if (IsCollectionType(value.GetType()))
        {
            var collection = (System.Collections.ICollection)value;
            foreach (var item in collection)
            {
                if (item == null)
                    return new ValidationResult(ErrorMessage);
            }
        }
        else
        {
            return new ValidationResult("invalid values type sent, field should be an array type.");
        }

        return ValidationResult.Success;
    }

    private static bool IsCollectionType(Type type)
    {
        // Looks up the non-generic ICollection interface by name, which arrays and List<T>
        // implement, so the cast in the caller succeeds for any type that passes this test.
        return type.GetInterface("ICollection") != null;
    }
}
