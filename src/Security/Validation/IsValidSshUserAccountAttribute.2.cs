/*
 * Validates Linux-style SSH user names, either one string or each string in a collection, against
 * a fixed pattern compiled when the attribute is built. Null and empty collections pass, and any
 * other type fails. Errors, including caught exceptions, come back as the fixed message with the
 * offending item appended.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace BrameRix.Security.Validation
{
    public class IsValidSshUserAccountAttribute : ValidationAttribute
    {
        /// <summary>
        /// The first character is a lowercase letter or underscore, followed by up to 254 lowercase
        /// letters, digits, underscores or hyphens, or up to 253 of them plus a closing "$", so 255
        /// characters at most; "deploy" and "backup$" pass, while "Deploy" and "1user" fail. \z,
        /// unlike $, also rejects a trailing newline.
        /// </summary>
        private const string DefaultPattern = @"^[a-z_]([a-z0-9_-]{0,254}|[a-z0-9_-]{0,253}\$)\z";

        private readonly Regex _regex;

        public IsValidSshUserAccountAttribute()
        {
            ErrorMessage = "ssh user account is invalid";
            _regex = new Regex(DefaultPattern, RegexOptions.Compiled);
        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            try
            {
                if (value == null) 
                    return ValidationResult.Success;

                // A string is not an ICollection<string>, so a single name skips this branch and
                // reaches the string branch below.
                if (value is ICollection<string> collection)
                {
                    if (collection.Count == 0) return ValidationResult.Success;

                    foreach (var item in collection)
                    {
                        if (item == null)
                        {
                            return new ValidationResult($"{ErrorMessage}: null item in collection");
                        }

                        if (!_regex.IsMatch(item))
                        {
                            return new ValidationResult($"{ErrorMessage}: {item}");
                        }
                    }

                    return ValidationResult.Success;
                }

                if (value is string username)
                {
                    if (username == null)
                        return new ValidationResult($"{ErrorMessage}: null string");

                    if (!_regex.IsMatch(username))
                    {
                        return new ValidationResult($"{ErrorMessage}: {username}");
                    }

                    return ValidationResult.Success;
                }

                return new ValidationResult($"{ErrorMessage}: {(value is not null ? value.ToString() : null)}");

            }
            catch (Exception e)
            {
                return new ValidationResult($"{ErrorMessage}: Exception: {e.Message}");
            }
        }
    }
}
