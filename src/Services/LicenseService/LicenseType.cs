/*
 * Lists the license tiers, numbered from 1, so the default value 0 names no tier.
 */
namespace BrameRix.Services.LicenseService;

public enum LicenseType
{
    Standard = 1,
    Professional = 2,
    Enterprise   = 3
}
