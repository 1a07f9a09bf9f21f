/*
 * Lets a subclass validate its own data-annotation attributes and throw one exception joining
 * every error message after the caller's prefix.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public abstract class Validatable
    {
        public void Validate(string message)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this);

            // Passing true checks every property attribute, not only [Required]; nested objects
            // are not walked.
            bool isModelStateValid = Validator.TryValidateObject(this, context, results, true);

            if (isModelStateValid)
                return;

            var reason = string.Join("\n", results.Select(r => r.ErrorMessage));
            throw new Exception(message + ": " + reason);
        }
    }
}
