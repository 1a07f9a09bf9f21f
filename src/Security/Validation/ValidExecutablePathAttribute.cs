/*
 * Accepts a null value. Any other value must be a rooted path with no invalid path characters and
 * a non-empty file name, naming an existing file this process can open for reading. Checks run in
 * that order and return the first failure, naming the member by its display name when one is set.
 * Access and IO errors raised while probing the file are caught and returned as results rather
 * than thrown.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;
/// <summary>
/// Validates the path and permissions of a configured executable file
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class ValidExecutablePathAttribute : ValidationAttribute
{
  protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
  {
    if (value == null) return ValidationResult.Success;

    var path = value.ToString();
    var displayField = validationContext.DisplayName ?? validationContext.MemberName;

    // 1. Basic Path Validation
    if (path!.Any(c => Path.GetInvalidPathChars().Contains(c)))
    {
      return new ValidationResult($"{displayField} contains invalid characters");
    }

    // Rooting follows the host's path rules, so "/usr/bin/suricata" passes on Linux and a relative
    // "bin/suricata" fails.
    if (!Path.IsPathRooted(path))
    {
      return new ValidationResult($"{displayField} must be an absolute path (start with /)");
    }

    // 2. Validate executable file name
    string invalidExecutableFileNamePattern = @"^.+$";
    // The pattern needs only one character. It therefore fails only when the path ends in a
    // separator and GetFileName returns an empty string, as with "/usr/bin/".
    if (!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path), invalidExecutableFileNamePattern))
    {
      return new ValidationResult($"{displayField} has an invalid executable file name");
    }

    // 3. Comprehensive permission validation using FileInfo
    try
    {
      var fileInfo = new FileInfo(path);

      // Check if file exists
      if (!fileInfo.Exists)
      {
        // Check if parent directory exists
        var directory = Path.GetDirectoryName(path);
        // A missing file in an existing directory still ends in the generic not-found result
        // below. Listing the directory first lets a directory that denies access report the
        // permission message instead.
        if (!string.IsNullOrEmpty(directory))
        {
          var parentDir = new DirectoryInfo(directory);
          if (parentDir.Exists)
          {
            // Directory exists but file doesn't - check if we have listing permissions
            parentDir.GetFileSystemInfos(Path.GetFileName(path));
          }
          else
          {
            return new ValidationResult($"configured file in {displayField} does not exist at the provided path: {path} (directory '{directory}' not found)");
          }
        }
        return new ValidationResult($"configured file in {displayField} does not exist at the provided path: {path}");
      }

      // Try to open the file to verify actual read permissions
      using (var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        // File can be opened for reading
      }
    }
    catch (UnauthorizedAccessException)
    {
      // Reached when listing the parent directory or opening the file is denied. Only read access
      // is exercised; execute permission is not tested.
      return new ValidationResult(
          $"configured file in {displayField} at '{path}' cannot be accessed due to insufficient permissions. " +
          $"Ensure the BrameRix process has read and execute permissions on the file and its parent directories.");
    }
    catch (IOException ex)
    {
      // Other IO failures, such as a sharing violation, are reported with the system's message.
      return new ValidationResult($"configured file in {displayField} at '{path}' is not accessible: {ex.Message}");
    }

    return ValidationResult.Success;
  }
}
