/*
 * Replaces RequiredAttribute's check with one for enums: the value must be present, of an enum
 * type and equal to a defined member.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class RequiredEnumFieldAttribute : RequiredAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            string? EnumTypeName = validationContext.DisplayName ?? validationContext.MemberName;

            if (value == null)
            {
                return new ValidationResult("The " + EnumTypeName + " field is required.");
            }

            Type? EnumType = value.GetType();
            // Enum.IsDefined rejects values with no named member, including combinations of
            // [Flags] members that have no name of their own.
            if (!value.GetType().IsEnum || !Enum.IsDefined(EnumType, value!))
            {
                return new ValidationResult("The " + EnumTypeName + " field value is invalid.");
            }

            return ValidationResult.Success;
        }
    }
}
