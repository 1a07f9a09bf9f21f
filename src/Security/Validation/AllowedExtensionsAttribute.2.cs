/*
 * Rejects uploaded files whose extension is not in the list given to the constructor. It accepts
 * either one IFormFile or a collection of them, and any other value, null included, fails with the
 * message from GetErrorMessage.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

public class AllowedExtensionsAttribute(string[] extensions) : ValidationAttribute
{
    /// <summary>
    /// Entries are compared with the lowercased result of Path.GetExtension, so they must be
    /// lowercase and keep the dot: an upload named Report.PDF yields ".pdf".
    /// </summary>
    private readonly string[] _extensions = extensions;

    protected override ValidationResult? IsValid(
        object? value, ValidationContext validationContext)
    {
        // Match multiple files
        if (value is ICollection<IFormFile>)
        {
            var iformColl = (ICollection<IFormFile>)value;
            foreach (var iformFile in iformColl)
            {
                var file = iformFile;
                var extension = Path.GetExtension(file.FileName);
                if (file != null && !_extensions.Contains(extension.ToLower()))
                {
                    return new ValidationResult(GetErrorMessage());
                }
            }
            
            // An empty collection passes because no file was checked.
            return ValidationResult.Success;
        }

        // match a single file
        if (value is IFormFile)
        {
            var file = value as IFormFile;
            var extension = Path.GetExtension(file.FileName);
            if (file != null && !_extensions.Contains(extension.ToLower()))
            {
                return new ValidationResult(GetErrorMessage());
            }
            
            return ValidationResult.Success;
        }

        // unsupported type passed
        return new ValidationResult(GetErrorMessage());
    }

    public string GetErrorMessage()
    {
        // For the list { ".png", ".jpg" } this reads "Allowed Files Extensions: .png, .jpg".
        return $"Allowed Files Extensions: {string.Join(", ", _extensions)}";
    }
}
