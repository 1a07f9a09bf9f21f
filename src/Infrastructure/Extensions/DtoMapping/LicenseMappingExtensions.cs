/*
 * Describes the licence the licence state holds: its claims, the licensed AWS regions, and whether
 * a key is configured and valid. With no licence loaded the claims are empty.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Services.Interfaces;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class LicenseMappingExtensions
{
    public static LicenseOutputDto ToDto(this ILicenseState licenseState)
    {
        var license = licenseState.Current ?? new();
        return new LicenseOutputDto
        {
            LicenseId = license.LicenseId,
            ClientName = license.ClientName,
            StartDate = license.StartDate,
            ExpiryDate = license.ExpiryDate,
            Clusters = license.Clusters,
            Servers = license.Servers,
            AwsRegions = licenseState.GetLicensedAwsRegionsCount(),
            Users = license.Users,
            LicenseType = license.LicenseType,
            IsConfigured = licenseState.IsConfigured,
            IsValid = licenseState.IsValid,
            ValidationError = licenseState.ValidationError
        };
    }
}
