using BrameRix.Services.LicenseService;

namespace BrameRix.Services.Interfaces;

public interface ILicenseState
{
    bool IsConfigured { get; }
    bool IsValid { get; }
    string? ValidationError { get; }
    License? Current { get; }
    string RawKey { get; }

    /// <summary>
    /// When the cached license should be re-read at the latest
    /// (<see langword="null"/> = no revalidation is pending).
    /// </summary>
    DateTime? NextRevalidationAt { get; }

    /// <summary>
    /// True when <see cref="NextRevalidationAt"/> has been reached and the
    /// cache needs to revalidate.
    /// </summary>
    bool NeedsRevalidation { get; }
    SemaphoreSlim RevalidationLock { get; }

    void Update(string rawKey, License license);
    void MarkConfigured();
    void MarkInvalid(string error);
    void Clear();

    string GetLicenseId();
    int GetLicensedClustersCount();
    int GetLicensedServersCount();
    int GetLicensedAwsRegionsCount();
    LicenseType GetLicenseType();
}
