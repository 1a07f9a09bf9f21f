/*
 * Holds the current license, its raw key, whether it is valid, and when it should next be
 * revalidated. Update, MarkInvalid, MarkConfigured and Clear change that state under one lock,
 * while the getters and NeedsRevalidation read without it. The time source can be injected.
 * RevalidationLock is a single-slot semaphore for callers, and the class itself never takes it.
 */
using BrameRix.Services.Interfaces;

namespace BrameRix.Services.LicenseService;

public class LicenseState : ILicenseState
{
    private readonly IDateTimeProvider _dateTimeProvider;

    public LicenseState() : this(new DateTimeProvider())
    {
    }

    public static readonly TimeSpan InvalidRetryInterval = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();

    public License Current { get; private set; } = new();
    public string RawKey { get; private set; } = string.Empty;

    public SemaphoreSlim RevalidationLock { get; } = new(1, 1);

    public LicenseState(IDateTimeProvider dateTimeProvider)
    {
        _dateTimeProvider = dateTimeProvider;
    }

    private DateTime UtcNow => _dateTimeProvider.UtcNow;

    public bool IsConfigured { get; private set; }
    public bool IsValid { get; private set; }
    public string? ValidationError { get; private set; }

    public DateTime? NextRevalidationAt { get; private set; }

    /// <summary>
    /// True before anything is scheduled, or once the scheduled time has been reached.
    /// </summary>
    public bool NeedsRevalidation =>
        NextRevalidationAt == null || UtcNow >= NextRevalidationAt.Value;

    public void Update(string rawKey, License license)
    {
        lock (_lock)
        {
            RawKey = rawKey;
            Current = license;

            IsConfigured = true;
            IsValid = true;
            ValidationError = null;

            // Schedule next validation
            var oneHourLater = UtcNow.AddHours(1);
            // The next check is at most one hour away, or sooner if the license expires first. An
            // expiry 20 minutes away schedules the check in 20 minutes.
            NextRevalidationAt =
                license.ExpiryDate < oneHourLater
                    ? license.ExpiryDate
                    : oneHourLater;
        }
    }

    public void MarkConfigured()
    {
        lock (_lock)
        {
            IsConfigured = true;
        }
    }

    /// <summary>
    /// Current and RawKey are kept, so the last license's counts can still be read while IsValid is
    /// false.
    /// </summary>
    public void MarkInvalid(string error)
    {
        lock (_lock)
        {
            IsValid = false;
            ValidationError = error;
            // After a failure the next attempt comes after InvalidRetryInterval (10 seconds)
            // instead of an hour.
            NextRevalidationAt = UtcNow.Add(InvalidRetryInterval);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            IsConfigured = false;
            IsValid = false;
            ValidationError = null;
            Current = new License();
            RawKey = string.Empty;
            NextRevalidationAt = null;
        }
    }

    public string GetLicenseId() => Current.LicenseId;
    public int GetLicensedClustersCount() => Current.Clusters;
    public int GetLicensedServersCount() => Current.Servers;
    /// <summary>
    /// AWS regions count only for Enterprise licenses, and every other type reports zero.
    /// </summary>
    public int GetLicensedAwsRegionsCount() => Current.LicenseType == LicenseType.Enterprise ? Current.AwsRegions : 0;

    public LicenseType GetLicenseType() => Current.LicenseType;
}
