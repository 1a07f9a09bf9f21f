/*
 * Validation attribute that requires a member only when every one of several property/value
 * conditions holds. Conditions arrive as alternating path and value arguments. IsValid checks
 * their shape first, then resolves each path with the same reflection walk and one-level nested
 * search as RequiredIfEqualsAttribute. It returns success at the first condition that does not
 * match. A null value is rejected only when all conditions match, with a message built by
 * GetConditionDescriptions.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace BrameRix.Security.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
public class RequiredWhenAttribute : ValidationAttribute
{
    private readonly object[] _conditions;

    /// <summary>
    /// For example, ("Mode", 1, "Options.Enabled", true) gives two pairs.
    /// </summary>
    public RequiredWhenAttribute(params object[] conditions)
    {
        // A null params array becomes empty. IsValid then reports it as a configuration error
        // instead of throwing.
        _conditions = conditions ?? Array.Empty<object>();
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (validationContext == null)
            return new ValidationResult("Validation context is required.");

        // A bad configuration shows up as a validation failure every time IsValid runs, not when
        // the attribute is built.
        if (_conditions.Length == 0)
            return new ValidationResult("RequiredWhen conditions are required.");

        if (_conditions.Length % 2 != 0)
            return new ValidationResult("RequiredWhen conditions must be provided as property/value pairs.");

        // Conditions are combined with AND. The loop stops at the first mismatch, so later paths
        // are never resolved and their lookup errors never surface.
        for (var i = 0; i < _conditions.Length; i += 2)
        {
            if (_conditions[i] is not string propertyPath || string.IsNullOrWhiteSpace(propertyPath))
                return new ValidationResult("RequiredWhen condition property names must be non-empty strings.");

            var targetValue = _conditions[i + 1];

            if (!TryGetDependentValue(
                    validationContext.ObjectInstance,
                    validationContext.ObjectType,
                    propertyPath,
                    out var dependentValue,
                    out var errorMessage))
            {
                return new ValidationResult(errorMessage);
            }

            // With ("Mode", 1, "Enabled", true): Mode 2 means the member is not required. Mode 1
            // with Enabled true means a null value fails.
            if (!Equals(dependentValue, targetValue))
                return ValidationResult.Success;
        }

        if (value == null)
        {
            var displayName = validationContext.DisplayName ?? validationContext.MemberName;
            // For example: "Region is required when Mode is 1 and Enabled is True", since
            // bool.ToString gives "True".
            var conditionText = string.Join(" and ", GetConditionDescriptions());

            return new ValidationResult(
                ErrorMessage ?? $"{displayName} is required when {conditionText}.",
                [validationContext.MemberName!]);
        }

        return ValidationResult.Success;
    }

    private string[] GetConditionDescriptions()
    {
        // Halving the length is exact because IsValid has already rejected odd counts before it
        // calls this.
        var descriptions = new string[_conditions.Length / 2];
        var index = 0;

        for (var i = 0; i < _conditions.Length; i += 2)
        {
            // Fallback text for a path that is not a string. IsValid rejects such conditions
            // before it gets here.
            var propertyPath = _conditions[i] as string ?? "unknown";
            var targetValue = _conditions[i + 1];
            var targetText = targetValue == null ? "null" : targetValue.ToString();
            descriptions[index] = $"{propertyPath} is {targetText}";
            index++;
        }

        return descriptions;
    }

    /// <summary>
    /// Works the same as in RequiredIfEqualsAttribute. Dotted segments are trimmed, a bare unknown
    /// name gets a one-level search, a null along the path gives a null value, and unknown or
    /// ambiguous names give an error message.
    /// </summary>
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

        var segments = propertyPath
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();

        if (segments.Length == 0)
        {
            errorMessage = "Dependent property path is required.";
            return false;
        }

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
            if (current == null)
            {
                dependentValue = null;
                return true;
            }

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
    /// Candidate parents are public properties whose declared type is a class other than string.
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
