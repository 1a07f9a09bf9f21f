/*
 * Validates and stores the license key and answers questions about tier and limits. The async
 * members wrap their results in ServiceResponse, while the tier checks and licensed counts return
 * plain values.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface ILicenseService
{
    Task<ServiceResponse<bool>> LicenseIsValidAsync();
    Task<ServiceResponse<LicenseOutputDto>> SaveLicenseKeyAsync(string key);
    Task<ServiceResponse<string>> GetLicenseExpiryDateAsync();
    bool IsEnterpriseLicense();
    bool IsProfessionalLicense();
    bool IsStandardLicense();
    bool IsProfessionalOrEnterpriseLicense();
    string GetLicenseId();
    int GetLicensedClustersCount();
    int GetLicensedServersCount();
    int GetLicensedAwsRegionsCount();
    LicenseService.LicenseType GetLicenseType();
}
