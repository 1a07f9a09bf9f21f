/*
 * Fails a host list in which two entries share the same FQDN, naming each repeated FQDN once; a
 * null or wrongly typed value fails as invalid.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Security.Validation
{
    public class HasUniqueHostsAttribute : ValidationAttribute
    {
        public HasUniqueHostsAttribute()
        {
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value is ICollection<HostInputDto> collection)
            {
                // Grouping uses the default case-sensitive string equality, so "host1" and "HOST1"
                // count as different hosts.
                var duplicates = collection
                .GroupBy(h => h.FQDN)
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToList();
                
                 if (duplicates?.Count > 0)
                 {
                     return new ValidationResult($"duplicate hosts sent: {string.Join(", ", duplicates)}");
                 }
            }
            else
            {
                return new ValidationResult("invalid hosts sent");
            }
            
            return ValidationResult.Success;
        }
    }
}
