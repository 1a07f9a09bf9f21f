/*
 * Checks that a configured executable path has no invalid path characters, is rooted, ends in a
 * file name and names a file that exists when validation runs. Null passes, and other values are
 * checked through ToString().
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace BrameRix.Security.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class ValidExecutablePathAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            string path = value.ToString()!;
            string memberName = validationContext.DisplayName ?? validationContext.MemberName;

            if (path.Any(c => Path.GetInvalidPathChars().Contains(c)))
            {
                return new ValidationResult($"{memberName} contains invalid characters");
            }

            // Rootedness follows the running platform's Path rules, so the "/" in the message
            // applies to Unix-style paths.
            if (!Path.IsPathRooted(path))
            {
                return new ValidationResult($"{memberName} must be an absolute path (start with /)");
            }

            // Pattern description:
            // ^.+$ — general, one or more non-empty characters (omitting strict file name check)

            string patternGeneral = @"^.+$";
            // Only the name part is tested, so a path ending in a separator, such as "/usr/bin/",
            // yields an empty name and fails.
            if (!Regex.IsMatch(Path.GetFileName(path), patternGeneral))
            {
                return new ValidationResult($"{memberName} has an invalid executable file name");
            }


            // This reads the file system, so the result depends on the machine and the moment of
            // validation.
            if (!System.IO.File.Exists(path))
            {
                return new ValidationResult($"configured file in {memberName} dose not exits at the provided path: {path} ");
            }

            return ValidationResult.Success;
        }
    }
}
