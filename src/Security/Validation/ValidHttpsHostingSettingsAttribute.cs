using System.ComponentModel.DataAnnotations;
using BrameRix.Helpers;

namespace BrameRix.Security.Validation;

public class ValidHttpsHostingSettingsAttribute : ValidationAttribute
{
  public ValidHttpsHostingSettingsAttribute() : base() { }

  protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
  {
    if (value == null) return ValidationResult.Success;
    var settings = (HostingSettings)value;

    if (settings.URL.StartsWith("https://"))
    {
      if (settings.Certificate == null || string.IsNullOrWhiteSpace(settings.Certificate?.Path) || string.IsNullOrWhiteSpace(settings.Certificate?.Password))
      {
        return new ValidationResult("configuration file section Hosting -> Certificate settings is invalid, please configure Certificate settings when running BrameRix over https.");
      }
      if (System.IO.File.Exists(settings.Certificate?.Path) == false)
      {
        return new ValidationResult("Provided https Certificate dose not exist: " + settings.Certificate?.Path + ", please provide a valid https certificate path.");
      }
    }
    return ValidationResult.Success;
  }
}
