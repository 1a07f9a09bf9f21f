/*
 * Licence status returned to clients. It covers the licence's identity, validity period and limits
 * on clusters, servers, regions and users. It also gives the application's running and latest
 * released versions, and whether a licence is configured and valid, with the error text when it is
 * not.
 */
using BrameRix.Services;

using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class LicenseOutputDto
{
    [JsonPropertyName("licenseId")]
    public string? LicenseId { get; set; }

    [JsonPropertyName("clientName")]
    public string? ClientName { get; set; }

    /// <summary>
    /// Non-nullable, so an unset date serializes as DateTime.MinValue rather than null; the same
    /// holds for the other dates.
    /// </summary>
    [JsonPropertyName("startDate")]
    public DateTime StartDate { get; set; }

    [JsonPropertyName("expiryDate")]
    public DateTime ExpiryDate { get; set; }

    [JsonPropertyName("clusters")]
    public int Clusters { get; set; }

    [JsonPropertyName("servers")]
    public int Servers { get; set; }

    [JsonPropertyName("awsRegions")]
    public int AwsRegions { get; set; }

    [JsonPropertyName("users")]
    public int Users { get; set; }

    [JsonPropertyName("licenseType")]
    public Services.LicenseService.LicenseType LicenseType { get; set; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("latestAppVersion")]
    public string? LatestAppVersion { get; set; }

    [JsonPropertyName("latestAppVersionReleaseDate")]
    public DateTime LatestAppVersionReleaseDate { get; set; }

    /// <summary>
    /// Defaults to true, so a response built without a version comparison reports the application
    /// as up to date.
    /// </summary>
    [JsonPropertyName("appVersionIsUpToDate")]
    public bool AppVersionIsUpToDate { get; set; } = true;

    [JsonPropertyName("isConfigured")]
    public bool IsConfigured { get; set; }

    [JsonPropertyName("isValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("validationError")]
    public string? ValidationError { get; set; }
}
