/*
 * Rejects an uploaded file, or any file in an uploaded collection, whose extension is not in the
 * list given to the attribute; the error message shows the allowed list.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation
{
    public class AllowedExtensionsAttribute : ValidationAttribute
    {
        readonly string[] _extensions;
        public AllowedExtensionsAttribute(string[] extensions)
        {
            _extensions = extensions;
        }

        /// <summary>
        /// A null value or any other type fails, while an empty collection passes because the loop
        /// never runs.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value is ICollection<IFormFile> files)
            {
                foreach (var file in files)
                {
                    var fileName = file.FileName;
                    // Path.GetExtension keeps the leading dot, and the result is lower-cased
                    // before an exact lookup. Entries must therefore be written in lower case,
                    // like ".json", and then "report.JSON" matches.
                    var ext = Path.GetExtension(fileName);
                    if (file != null && !_extensions.Contains(ext.ToLower()))
                    {
                        return new ValidationResult(GetErrorMessage());
                    }
                }                
            }
            else if (value is IFormFile)
            {
                var file = value as IFormFile;
                var fileName = file.FileName;
                var ext = Path.GetExtension(fileName);
                if (file != null && !_extensions.Contains(ext.ToLower()))
                {
                    return new ValidationResult(GetErrorMessage());
                }
            }
            else 
            {
                return new ValidationResult(GetErrorMessage());
            }

            return ValidationResult.Success;
        }

        public string GetErrorMessage()
        {
            return $"Allowed Files Extensions: {string.Join(", ", _extensions)}";
        }
    }
}
