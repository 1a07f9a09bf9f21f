/*
 * Checks feed authentication data: the auth type must be a defined enum value, and the credential
 * fields that type relies on must be non-blank. Secret-code auth needs SecretCode, basic HTTP auth
 * needs Username and then Password, and API-key auth needs ApiKey. Other defined types pass once
 * the enum check succeeds. Null passes, while a value of another type fails.
 */
using System.ComponentModel.DataAnnotations;

using BrameRix.Models;

namespace BrameRix.Security.Validation
{
    public class IsValidFeedAuthDataAttribute : ValidationAttribute
    {
        public IsValidFeedAuthDataAttribute()
        {

        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value != null)
            {
                if (value is FeedAuthData)
                {
                    FeedAuthData Auth = (FeedAuthData)value;

                    // Enum.IsDefined catches numbers cast into the enum that match no named
                    // member, such as a deserialized 99.
                    if (!Enum.IsDefined(Auth.AuthType.GetType(), Auth.AuthType))
                    {
                        return new ValidationResult($"Provided Feed AuthType is invalid: {Auth.AuthType}.");
                    }

                    if (Auth.AuthType == FeedAuthType.SecretCode && string.IsNullOrWhiteSpace(Auth.SecretCode))
                    {
                        return new ValidationResult($"Secret Code is Required.");
                    }

                    if (Auth.AuthType == FeedAuthType.BasicHttpAuth)
                    {
                        if (string.IsNullOrWhiteSpace(Auth.Username))
                        {
                            return new ValidationResult($"Username is Required.");
                        }
                        // Username is tested first, so when both are blank only the username
                        // message comes back.
                        if (string.IsNullOrWhiteSpace(Auth.Password))
                        {
                            return new ValidationResult($"Password is Required.");
                        }
                    }

                    if (Auth.AuthType == FeedAuthType.ApiKey && string.IsNullOrWhiteSpace(Auth.ApiKey))
                    {
                        return new ValidationResult($"API Key is Required.");
                    }
                }
                else
                {
                    return new ValidationResult("Provided Feed Authentication Data are invalid.");
                }
            }

            return ValidationResult.Success;
        }
    }
}
