/*
 * Fails a field that is null, is not a collection, or holds a null item; for string collections an
 * empty or whitespace-only item also fails.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class HasNoNullValuesAttribute : ValidationAttribute
    {
       
        public HasNoNullValuesAttribute()
        {
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            
            if (value == null)
            {
                return new ValidationResult($"invalid values type sent, field should be an array type.");
            }

            if (value is ICollection<string> collection)
            {
                // Trim turns whitespace-only entries such as "  " into empty strings, so they fail
                // just as null does.
                if (collection.Any(x => x == null || x?.Trim() == ""))
                {
                    return new ValidationResult(ErrorMessage);
                }
            }
            else if (IsCollectionType(value.GetType()))
            {
                // Other collections, such as int arrays, get only the null check, since blank has
                // no meaning for them.
                var collection2 = (System.Collections.ICollection)value;
                foreach (var item in collection2)
                {
                    if (item == null)
                    {
                        return new ValidationResult(ErrorMessage);
                    }
                }
               
            }
            else
            {
                return new ValidationResult("invalid values type sent, field should be an array type.");
            }
            
            return ValidationResult.Success;
        }

        private static bool IsCollectionType(Type type)
        {
            // Looks up the interface by its plain name, which arrays and List<T> satisfy through
            // the non-generic System.Collections.ICollection.
            return type.GetInterface("ICollection") != null;
        }
    }
}
