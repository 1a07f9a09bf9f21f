/*
 * Rejects hosting URLs that are blank or begin with a loopback host, because sensors must reach
 * the API at this address. Null passes.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Security.Validation;

public class ValidHostingUrlAttribute : ValidationAttribute
{

  public ValidHostingUrlAttribute() : base() { }


  protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
  {
    if (value == null) return ValidationResult.Success;

    var url = (string)value;
    if (string.IsNullOrWhiteSpace(url)) return new ValidationResult("URL Can't be Empty.");
    if (url.StartsWith("http://localhost") ||
        url.StartsWith("https://localhost") ||
        url.StartsWith("http://127.0.0.1") ||
        url.StartsWith("https://127.0.0.1"))
    {
      return new ValidationResult("URL Value is invalid, you can't use localhost as your URL as IDS Hosts need to access BrameRix API using this URL, please use an FQDN/IP that is accisable from your IDS Hosts.");
    }

    return ValidationResult.Success;
  }

}
