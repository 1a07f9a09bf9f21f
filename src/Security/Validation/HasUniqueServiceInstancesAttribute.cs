/*
 * Checks a list of service instances for repeated Name values and, separately, for repeated
 * ServiceName values, and reports both kinds in one message joined by "; ". A null list passes,
 * while any other non-matching type fails.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Security.Validation
{
    public class HasUniqueServiceInstancesAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            if (value is not ICollection<HostServiceInstanceInputDto> collection)
            {
                return new ValidationResult("invalid service instances sent");
            }

            // Null items and blank names are skipped before grouping, and matching ignores case,
            // so "api" and "API" are duplicates. The reported key is the spelling of the first
            // item in its group.
            var duplicateNames = collection
                .Where(i => !string.IsNullOrWhiteSpace(i?.Name))
                .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            // This runs independently of the name check, so one item can appear in both reports.
            var duplicateServiceNames = collection
                .Where(i => !string.IsNullOrWhiteSpace(i?.ServiceName))
                .GroupBy(i => i.ServiceName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateNames.Count == 0 && duplicateServiceNames.Count == 0)
            {
                return ValidationResult.Success;
            }

            var errorMessages = new List<string>();

            if (duplicateNames.Count > 0)
            {
                errorMessages.Add($"duplicate service instance names: {string.Join(", ", duplicateNames)}");
            }

            if (duplicateServiceNames.Count > 0)
            {
                errorMessages.Add($"duplicate service names: {string.Join(", ", duplicateServiceNames)}");
            }            

            return new ValidationResult(string.Join("; ", errorMessages));
        }
    }
}
