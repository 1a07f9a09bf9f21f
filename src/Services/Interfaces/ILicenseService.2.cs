/*
 * Declares license checks: asynchronous queries for validity, expiry date as a string and license
 * type, plus synchronous tier checks that return plain bool.
 */
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface ILicenseService
{
	Task<ServiceResponse<bool>> LicenseIsValidAsync();

	Task<ServiceResponse<string>> GetLicenseExpiryDateAsync();

	Task<ServiceResponse<LicenseType>> GetLicenseTypeAsync();

	bool IsEnterpriseLicense();

	bool IsProfessionalLicense();

	bool IsStandardLicense();

	bool IsProfessionalOrEnterpriseLicense();
}
