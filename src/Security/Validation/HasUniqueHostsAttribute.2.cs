/*
 * Fails a host list if two entries share the same FQDN, and names each repeated FQDN once in the
 * message. A null value or any other type fails as invalid hosts, and an empty list passes.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Security.Validation;

/// <summary>
/// Custom validator to ensure that an ICollection&lt;HostInputDto&gt; doesn't have hosts with the same FQDN twice
/// </summary>
public class HasUniqueHostsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is ICollection<HostInputDto> hosts)
        {
            // Grouping uses default string equality, so "Host1" and "host1" count as different
            // hosts, while { a, a, b } reports "duplicate hosts sent: a".
            var duplicates = hosts
                .GroupBy(h => h.FQDN)
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToList();

            if (duplicates?.Count > 0)
                return new ValidationResult("duplicate hosts sent: " + string.Join(", ", duplicates));
        }
        else
        {
            return new ValidationResult("invalid hosts sent");
        }

        return ValidationResult.Success;
    }
}
