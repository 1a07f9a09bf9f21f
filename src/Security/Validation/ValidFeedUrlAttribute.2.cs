using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class ValidFeedUrlAttribute : ValidationAttribute
    {
        public ValidFeedUrlAttribute() { }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // Null counts as valid, so presence must be enforced separately.
            if (value == null)
            {
                return ValidationResult.Success;
            }

            // A non-string value makes this cast throw instead of failing validation.
            string url = (string)value;

            if (string.IsNullOrWhiteSpace(url))
            {
                return new ValidationResult($"URL Can't be Empty.");
            }

            if (!url.StartsWith("http://") && !url.StartsWith("https://") 
                || 
                url.StartsWith("http://localhost") || url.StartsWith("https://localhost") || url.StartsWith("http://127.0.0.1") || url.StartsWith("https://127.0.0.1"))
            {
                return new ValidationResult($"Feed URL Value is invalid, you can't use localhost or none http/https urls as your feed URL.");
            }

            return ValidationResult.Success;
        }
    }
}
