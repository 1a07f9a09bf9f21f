/*
 * Rejects uploads larger than a byte limit given to the attribute, for one IFormFile or for each
 * file in a collection. Null passes, null entries in a collection are skipped, and any other type
 * fails with the size message.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Http;

namespace BrameRix.Security.Validation
{
    public class MaxFileSizeAttribute : ValidationAttribute
    {
        private readonly int _maxFileSize;
        public MaxFileSizeAttribute(int maxFileSize)
        {
            _maxFileSize = maxFileSize;
        }
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value is ICollection<IFormFile>)
            {
                foreach (IFormFile? file in (ICollection<IFormFile>)value)
                {
                    // The limit is inclusive: with a limit of 1048576, a file of exactly 1048576
                    // bytes passes and one of 1048577 fails.
                    if (file != null)
                        if (file.Length > _maxFileSize)
                        {
                            return new ValidationResult(GetErrorMessage());
                        }
                }
            }
            else if (value is IFormFile)
            {
                var file = value as IFormFile;
                if (file != null)
                    if (file.Length > _maxFileSize)
                    {
                        return new ValidationResult(GetErrorMessage());
                    }
            }
            else if (value != null)
            {
                return new ValidationResult(GetErrorMessage());
            }

            return ValidationResult.Success;
        }
        /// <summary>
        /// Shared by every failure path, including the wrong-type case, so that case also reports
        /// the size limit.
        /// </summary>
        public string GetErrorMessage()
        {
            return $"Maximum allowed file size is { _maxFileSize} bytes.";
        }
    }
}
