/*
 * Validation attribute that makes a member required only when another property, given by name or
 * dotted path, equals a target value. IsValid gets the dependent value from TryGetDependentValue,
 * which walks the path by reflection. A single name that is not on the object's type is searched
 * for one level down through FindNestedPropertyPaths. A failed lookup becomes a validation error.
 * A non-matching value passes, and a matching one fails only when the member's own value is null.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace BrameRix.Security.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
public class RequiredIfEqualsAttribute : ValidationAttribute
{
    public string DependentProperty { get; }
    public object? TargetValue { get; }

    public RequiredIfEqualsAttribute(string dependentProperty, object? targetValue)
    {
        DependentProperty = dependentProperty;
        TargetValue = targetValue;
    }

    protected override ValidationResult? IsValid(
        object? value,
        ValidationContext validationContext)
    {
        if (validationContext == null)
            return new ValidationResult("Validation context is required.");
        
        if (!TryGetDependentValue(
            validationContext.ObjectInstance,
            validationContext.ObjectType,
            DependentProperty,
            out var dependentValue,
            out var lookupError))
        {
            return new ValidationResult(lookupError);
        }

        // object.Equals compares boxed values by type, so a target of int 1 does not match an enum
        // property whose value is 1. A null target matches only null.
        if (!Equals(dependentValue, TargetValue))
            return ValidationResult.Success;

        // Only null counts as missing, so an empty string or an empty collection passes.
        if (value == null)
        {
            var displayName =
                validationContext.DisplayName ?? validationContext.MemberName;

            return new ValidationResult(
                ErrorMessage ??
                $"{displayName} is required when {DependentProperty} is {TargetValue}.",
                [validationContext.MemberName!]);
        }

        return ValidationResult.Success;
    }

    private static bool TryGetDependentValue(
        object? instance,
        Type instanceType,
        string propertyPath,
        out object? dependentValue,
        out string? errorMessage)
    {
        dependentValue = null;
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(propertyPath))
        {
            errorMessage = "Dependent property path is required.";
            return false;
        }
        
        // Segments are trimmed and empty ones dropped, so "Host . Name" becomes ["Host","Name"].
        // ".." gives no segments and is caught below.
        var segments = propertyPath
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();

        if (segments.Length == 0)
        {
            errorMessage = "Dependent property path is required.";
            return false;
        }
        
        // A bare name that is not on the root type is looked for one level down. "Name" becomes
        // "Settings.Name" if exactly one class-typed property has a Name property. Two such
        // properties make the name ambiguous.
        if (segments.Length == 1 && instanceType.GetProperty(segments[0]) == null)
        {
            var nestedPaths = FindNestedPropertyPaths(instanceType, segments[0]);

            if (nestedPaths.Length == 1)
            {
                segments = nestedPaths[0].Split('.');
            }
            else if (nestedPaths.Length > 1)
            {
                errorMessage = $"Multiple matching properties found for '{propertyPath}'. Use a full path.";
                return false;
            }
            else
            {
                errorMessage = $"Unknown dependent property: {propertyPath}";
                return false;
            }
        }

        object? current = instance;

        foreach (var segment in segments)
        {
            // A null partway along the path gives a null dependent value instead of an error, so
            // it matches only a null target.
            if (current == null)
            {
                dependentValue = null;
                return true;
            }

            // The walk uses the runtime type, so a property declared only on a subclass still
            // resolves. The nested search uses declared property types.
            var currentType = current.GetType();
            var property = currentType.GetProperty(segment);

            if (property == null)
            {
                errorMessage = $"Unknown dependent property: {propertyPath}";
                return false;
            }

            current = property.GetValue(current);
        }

        dependentValue = current;
        return true;
    }
    
    /// <summary>
    /// Searches only public properties whose type is a class other than string, and only one level
    /// deep.
    /// </summary>
    private static string[] FindNestedPropertyPaths(Type rootType, string propertyName)
    {
        return rootType
            .GetProperties()
            .Where(property =>
                property.PropertyType.IsClass &&
                property.PropertyType != typeof(string) &&
                property.PropertyType.GetProperty(propertyName) != null)
            .Select(property => $"{property.Name}.{propertyName}")
            .ToArray();
    }
}
