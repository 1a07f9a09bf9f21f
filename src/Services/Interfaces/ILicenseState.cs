/*
 * Holds the current license, its raw key and its validity, with Update, MarkConfigured,
 * MarkInvalid and Clear as the ways to change them. It also exposes a shared SemaphoreSlim named
 * for revalidation.
 */
namespace BrameRix.Services.Interfaces;

public interface ILicenseState
{
    bool IsConfigured { get; }
    bool IsValid { get; }
    string? ValidationError { get; }
    LicenseService.License? Current { get; }
    string? RawKey { get; }
    DateTime? NextRevalidationAt { get; }
    bool NeedsRevalidation { get; }
    SemaphoreSlim RevalidationLock { get; }

    void Update(string rawKey, LicenseService.License license);
    void MarkConfigured();
    void MarkInvalid(string error);
    void Clear();

    string GetLicenseId();
    int GetLicensedClustersCount();
    int GetLicensedServersCount();
    int GetLicensedAwsRegionsCount();
    LicenseService.LicenseType GetLicenseType();
}
