/*
 * Accepts a string only if Utils.GuessIndicatorTypeAsync returns IP, IP with port, FQDN or SHA256
 * for it. A null value passes, while blank strings and non-string values fail with their own
 * messages.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Helpers;
using BrameRix.Models;

namespace BrameRix.Security.Validation;

/// <summary>
/// Custom validator to check that a string value is a supported indicator type
/// </summary>
public class IsSupportedIndicatorValueType : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null) 
            return ValidationResult.Success;

        if (value is string iocValue)
        {

            if (string.IsNullOrWhiteSpace(iocValue))
                return new ValidationResult("Provided indicator Value is empty.");

            // IsValid is synchronous, so the call waits on the task's Result, and a faulted task
            // surfaces here as an exception rather than as a validation error.
            var iocType = Utils.GuessIndicatorTypeAsync(iocValue).Result;

            if (iocType == IndicatorType.IP ||
                iocType == IndicatorType.IP_PORT  ||
                iocType == IndicatorType.FQDN ||
                iocType == IndicatorType.SHA256)
                return ValidationResult.Success;
            
            return new ValidationResult($"Provided indicator with Value: ({iocValue}) Type is {Indicator.GetIndicatorTypeAsString(iocType)}, supported types are: IP, IP:PORT, FQDN and SHA256.");
        }

        return new ValidationResult("Provided indicator Value is invalid, please provide indicator value as a string.");
    }
}
