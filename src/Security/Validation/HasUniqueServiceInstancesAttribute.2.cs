/*
 * Validation attribute that rejects a collection of service instance inputs when entries repeat a
 * Name or repeat a ServiceName, ignoring case. A null value passes, and any value that is not an
 * ICollection of HostServiceInstanceInputDto fails outright. Both duplicate checks always run, so
 * one message can report both kinds.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Security.Validation;

public class HasUniqueServiceInstancesAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null) return ValidationResult.Success;
        
        if(value is not ICollection<HostServiceInstanceInputDto> items)
            return new ValidationResult("invalid service instances sent");

        // Null items and blank names are skipped, so several unnamed entries never count as
        // duplicates. For example, names "Web", "web" and "" give ["Web"], because each group key
        // is the first spelling seen.
        var serviceInstanceDuplicates =
            items
                .Where(i => !string.IsNullOrWhiteSpace(i?.Name))
                .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

        var serviceDuplicates =
            items
                .Where(i => !string.IsNullOrWhiteSpace(i?.ServiceName))
                .GroupBy(i => i.ServiceName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

        if (serviceInstanceDuplicates.Count == 0 && serviceDuplicates.Count == 0)
            return ValidationResult.Success;

        var errors = new List<string>();

        if (serviceInstanceDuplicates.Count > 0)
        {
            errors.Add(
                $"duplicate service instance names: {string.Join(", ", serviceInstanceDuplicates)}");
        }

        if (serviceDuplicates.Count > 0)
        {
            errors.Add(
                $"duplicate service names: {string.Join(", ", serviceDuplicates)}");
        }

        // When both kinds are found, the message reads "duplicate service instance names: a;
        // duplicate service names: b".
        return new ValidationResult(
            string.Join("; ", errors));
    }
}
