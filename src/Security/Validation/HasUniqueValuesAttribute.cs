/*
 * Fails a string collection that contains a repeated value, and fails any other type, including
 * null.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class HasUniqueValuesAttribute : ValidationAttribute
    {

        public HasUniqueValuesAttribute()
        {
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value is ICollection<string> collection)
            {
                // Values are trimmed before comparing, so "a" and " a " clash and are reported as
                // "a", but case still matters. Two null entries group under a null key and also
                // count as a duplicate.
                var duplicates = collection
                .GroupBy(h => h?.Trim())
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToList();

                if (duplicates?.Count > 0)
                {
                    return new ValidationResult($"duplicate values sent: {string.Join(",", duplicates)}");
                }
                
            }            
            else
            {
                return new ValidationResult("invalid values type sent, field should be an array of strings");
            }
            
            return ValidationResult.Success;
        }
    }
}
