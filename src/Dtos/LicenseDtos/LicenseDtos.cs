/*
 * Request and response shapes for adding or validating a license key and for reporting the current
 * license. The request types mark Key as required, so data-annotation validation rejects a missing
 * key.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.LicenseDtos;

public class AddLicenseRequestDto
{
    [Required]
    public string Key { get; set; }
}
public class LicenseResponseDto
{
    /// <summary>
    /// The numbers are written out, so serialized values stay the same if the members are
    /// reordered.
    /// </summary>
    public enum LicenseState
    {
        Missing = 0,
        Valid = 1,
        Expired = 2,
        Invalid = 3,
        Used = 4
    }
    
    public BrameRix.Services.LicenseService.LicenseType LicenseType { get; set; }
    // State of the current license (valid/expired/etc.)
    public LicenseState State { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int Clusters { get; set; }
    public int Servers { get; set; }
    public int AwsRegions { get; set; }
}
public class ValidateLicenseRequestDto
{
    [Required]
    public string Key { get; set; }
}

public class ValidateLicenseResponseDto
{
    public string Status { get; set; }
    /// <summary>
    /// These fields are nullable so a validation reply can leave out expiry and counts.
    /// LicenseResponseDto always carries values.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public int? Clusters { get; set; }
    public int? Servers { get; set; }
}
