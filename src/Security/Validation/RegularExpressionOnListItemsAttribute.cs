/*
 * Checks a string, or each string in a collection, against a regular expression pattern given to
 * the attribute, building the Regex anew on every call. Null, empty strings and empty collections
 * pass, and other types fail. Exceptions, such as from an invalid pattern, become a failure that
 * carries their message.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace BrameRix.Security.Validation
{
    public class RegularExpressionOnListItemsAttribute : ValidationAttribute
    {
        private readonly string _pattern;

        public RegularExpressionOnListItemsAttribute(string pattern)
        {
            _pattern = pattern;
        }
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            try
            {
                if (value == null)
                    return ValidationResult.Success;

                Regex Validator = new(_pattern);

                if (value is ICollection<string>)
                {
                    if (((ICollection<string>)value).Count == 0) return ValidationResult.Success;

                    foreach (string Item in (ICollection<string>)value)
                    {
                        // Any match anywhere counts, so an unanchored pattern such as "[0-9]+"
                        // accepts "abc1"; a whole-string test needs ^ and $ in the pattern. A null
                        // item throws in Matches and ends in the catch below.
                        MatchCollection Matches = Validator.Matches(Item);

                        if (Matches.Count == 0)
                        {
                            return new ValidationResult(ErrorMessage + ": " + Item);
                        }

                    }

                    return ValidationResult.Success;
                }
                else if (value is string)
                {
                    // Unlike collection items, an empty single string is accepted without testing
                    // the pattern.
                    if (string.IsNullOrEmpty((string)value)) return ValidationResult.Success;

                    MatchCollection Matches = Validator.Matches((string)value);

                    if (Matches.Count == 0)
                    {
                        return new ValidationResult(ErrorMessage + ": " + (value is not null ? value.ToString() : null));
                    }

                    return ValidationResult.Success;
                }
                else
                {
                    return new ValidationResult(ErrorMessage + ": " + (value is not null ? value.ToString() : null));
                }

            }
            catch (Exception e)
            {
                return new ValidationResult(ErrorMessage + ": Exception: " + e.Message);
            }
        }
    }
}
