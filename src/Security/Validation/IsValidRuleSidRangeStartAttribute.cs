/*
 * Requires a rule SID range start to be a positive long, accepting null as unset.
 */
using System.ComponentModel.DataAnnotations;

using BrameRix.Models;

namespace BrameRix.Security.Validation
{
    public class IsValidRuleSidRangeStartAttribute : ValidationAttribute
    {
        public IsValidRuleSidRangeStartAttribute() { }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null) return ValidationResult.Success;

            // Unboxes straight to long, so the member must be long or long?; a boxed int would
            // throw InvalidCastException.
            long Val = (long)value;

            // Zero fails along with negatives; 1 is the smallest accepted value.
            if (Val <= 0)
            {
                return new ValidationResult("The " + validationContext.DisplayName + " field should be greater than 0.");
            }

            return ValidationResult.Success;
        }
    }
}
