/*
 * Checks that a value is an SSH account name, either a single string or every string in a
 * collection, against one compiled pattern built per attribute instance. Null values and empty
 * collections pass. A value of any other type fails, with its ToString text in the message. Any
 * exception becomes a failure result instead of escaping.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace BrameRix.Security.Validation;

public class IsValidSshUserAccountAttribute : ValidationAttribute
{
    /// <summary>
    /// A lowercase letter or underscore comes first. It is followed by up to 254 lowercase letters,
    /// digits, underscores or hyphens, or by up to 253 of them and a final dollar sign, so the name
    /// is at most 255 characters. For example, "svc_ids" and "host01$" match, while "Admin" and
    /// "1user" do not.
    /// </summary>
    private const string DefaultPattern = @"^[a-z_]([a-z0-9_-]{0,254}|[a-z0-9_-]{0,253}\$)\z";
    private readonly Regex _regex;

    public IsValidSshUserAccountAttribute() : base()
    {
        ErrorMessage = "ssh user account is invalid";
        _regex = new(DefaultPattern, RegexOptions.Compiled);
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        try
        {
            if (value == null) return ValidationResult.Success;
            // It's Collection
            if (value is ICollection<string> collection)
            {
                if (collection.Count == 0) return ValidationResult.Success;
                // Checking stops at the first null or non-matching item, which is named in the
                // message; later items are never checked.
                foreach (var item in collection)
                {
                    if (item == null) return new ValidationResult($"{ErrorMessage}: null item in collection");
                    if (!_regex.IsMatch(item))
                    {
                        return new ValidationResult($"{ErrorMessage}: {item}");
                    }
                }
                return ValidationResult.Success;
            }
            // It's a single string
            else if (value is string str)
            {
                if (str == null) return new ValidationResult($"{ErrorMessage}: null string");
                if (!_regex.IsMatch(str))
                {
                    return new ValidationResult($"{ErrorMessage}: {str}");
                }
                return ValidationResult.Success;
            }
            return new ValidationResult($"{ErrorMessage}: {value?.ToString()}");
        }
        catch (Exception ex)
        {
            return new ValidationResult($"{ErrorMessage}: Exception: {ex.Message}");
        }
    }
}
