/*
 * Validates hosting settings whose URL uses https: a certificate section with a non-blank path and
 * password must be present, and the path must point to an existing file. Null settings, and URLs
 * with any other prefix, pass without certificate checks.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;

using BrameRix.Helpers;

namespace BrameRix.Security.Validation
{
    public class ValidHttpsHostingSettingsAttribute : ValidationAttribute
    {
        public ValidHttpsHostingSettingsAttribute() { }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return ValidationResult.Success;
            }

            HostingSettings HostingConfigs = (HostingSettings)value;

            if (HostingConfigs.URL.StartsWith("https://"))
            {
                // The null and blank checks run first, so File.Exists below always gets a
                // non-blank path.
                if (HostingConfigs.Certificate == null || string.IsNullOrWhiteSpace(HostingConfigs.Certificate?.Path) || string.IsNullOrWhiteSpace(HostingConfigs.Certificate?.Password))
                    return new ValidationResult("configuration file section Hosting -> Certificate settings is invalid, please configure Certificate settings when running BrameRix over https.");
                // File existence is read at validation time; a missing file fails even when both
                // path and password are set.
                if (!File.Exists(HostingConfigs.Certificate?.Path))
                {
                    return new ValidationResult("Provided https Certificate dose not exist: " + HostingConfigs.Certificate?.Path + ", please provide a valid https certificate path.");
                }
            }

            return ValidationResult.Success;
        }
    }
}
