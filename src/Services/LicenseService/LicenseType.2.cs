/*
 * License tiers are numbered 1 to 3, so the default value 0 matches no named tier.
 */
namespace BrameRix.Services.LicenseService;

public enum LicenseType
{
    Standard = 1,
    Professional = 2,
    Enterprise = 3
}
