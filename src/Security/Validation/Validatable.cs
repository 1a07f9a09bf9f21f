/*
 * Gives derived types a Validate method that runs every data-annotation attribute on their
 * properties through Validator. Any failures are turned into one thrown Exception, so a caller
 * either continues with a valid object or stops on the throw.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;
/// <summary>
/// Base class for objects that need to validate themselves
/// </summary>
public abstract class Validatable
{
    /// <summary>
    /// Validates the object and throws an exception with the provided message if validation fails
    /// </summary>
    /// <param name="message">The message to display if validation fails</param>
    /// <exception cref="Exception">Thrown when validation fails</exception>
    public void Validate(string message)
    {
        var results = new List<ValidationResult>();
        var context = new ValidationContext(this);

        bool isValid = Validator.TryValidateObject(this, context, results, validateAllProperties: true);

        if (isValid == true) return;

        // Each failure becomes its own line after the caller's message, for example "Invalid
        // settings: A\nB".
        var errors = string.Join("\n", results.Select(r => r.ErrorMessage));
        throw new Exception($"{message}: {errors}");
    }
}
