/*
 * Validation attribute that requires a member unless a property of the validated object equals an
 * exempt value. It reads only a direct property by name, with no dotted paths and no nested
 * search. It does not check the context for null.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
public class RequiredIfNotEqualsAttribute : ValidationAttribute
{
    public string DependentProperty { get; }
    public object? ExemptValue { get; }

    public RequiredIfNotEqualsAttribute(string dependentProperty, object? exemptValue)
    {
        DependentProperty = dependentProperty;
        ExemptValue = exemptValue;
    }

    protected override ValidationResult? IsValid(
        object? value,
        ValidationContext validationContext)
    {
        var property = validationContext.ObjectType.GetProperty(DependentProperty);

        if (property == null)
            return new ValidationResult($"Unknown dependent property: {DependentProperty}");

        // With object.Equals, a null exempt value exempts the member only when the property is
        // null. A boxed value must match both type and value.
        var dependentValue = property.GetValue(validationContext.ObjectInstance);

        if (Equals(dependentValue, ExemptValue))
            return ValidationResult.Success;

        // Only a null value fails, so empty strings pass.
        if (value == null)
        {
            var displayName =
                validationContext.DisplayName ?? validationContext.MemberName;
            
            return new ValidationResult(
                ErrorMessage ??
                $"{displayName} is required when {DependentProperty} is not {ExemptValue}.",
                [validationContext.MemberName!]);
        }
        return ValidationResult.Success;
    }
}
