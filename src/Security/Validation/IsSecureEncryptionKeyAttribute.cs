/*
 * Accepts only a value whose text is exactly 64 hexadecimal characters, that is a 32-byte key, and
 * otherwise fails with a message that includes an openssl command for making one. Checks run in a
 * fixed order: null, empty, non-hex characters, length, then decoding. Each input gets the message
 * for the first rule it breaks.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

/// <summary>
/// Validates that a value is a secure encryption key (64 hexadecimal characters = 32 bytes)
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class IsSecureEncryptionKeyAttribute : ValidationAttribute
{
    private const int RequiredBytes = 32;
    private const int HexStringLength = 64;

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return new ValidationResult(
                "Encryption key is required. Generate a secure key using:\n" +
                "openssl rand -hex 32");
        }

        // Any type is turned into text here, so a non-string value is judged by its ToString
        // output.
        var key = value.ToString();
        
        if (string.IsNullOrEmpty(key))
        {
            return new ValidationResult(
                "Encryption key is required. Generate a secure key using:\n" +
                "openssl rand -hex 32");
        }

        // Check if it contains only hex characters
        if (!key.All(c => "0123456789abcdefABCDEF".Contains(c)))
        {
            // Upper and lower case hex digits both pass. A "0x" prefix or any whitespace fails at
            // this step, before the length is looked at.
            return new ValidationResult(
                "Encryption key must be a hexadecimal string.\n" +
                "Generate a secure key using:\n" +
                "openssl rand -hex 32");
        }

        // Check length
        if (key.Length != HexStringLength)
        {
            return new ValidationResult(
                $"Encryption key must be exactly {HexStringLength} hexadecimal characters ({RequiredBytes} bytes).\n" +
                $"Generate a secure key using:\n" +
                $"openssl rand -hex 32");
        }

        // Try to decode
        try
        {
            var bytes = Convert.FromHexString(key);
            // Two hex characters make one byte, so the 64 characters already checked decode to 64
            // / 2 = 32 bytes.
            if (bytes.Length != RequiredBytes)
            {
                return new ValidationResult(
                    $"Encryption key must convert to exactly {RequiredBytes} bytes.\n" +
                    $"Generate a secure key using:\n" +
                    $"openssl rand -hex 32");
            }
        }
        catch
        {
            return new ValidationResult(
                "Invalid hex string.\n" +
                "Generate a secure key using:\n" +
                "openssl rand -hex 32");
        }

        return ValidationResult.Success;
    }
}
