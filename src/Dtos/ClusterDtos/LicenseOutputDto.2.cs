/*
 * Describes a license: client, validity dates, limits on clusters, servers, AWS regions and users,
 * license type, and current and latest app versions.
 */
using BrameRix.Helpers;
using System;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class LicenseOutputDto
{
    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; }

    [JsonPropertyName("clientName")]
    public string ClientName { get; set; }

    /// <summary>
    /// If a DateTime field is absent from the JSON, it keeps DateTime.MinValue.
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
    public LicenseType LicenseType { get; set; }

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; }

    [JsonPropertyName("latestAppVersion")]
    public string LatestAppVersion { get; set; }

    [JsonPropertyName("latestAppVersionReleaseDate")]
    public DateTime LatestAppVersionReleaseDate { get; set; }

    /// <summary>
    /// Defaults to true, so the app counts as up to date unless this is set to false.
    /// </summary>
    [JsonPropertyName("appVersionIsUpToDate")]
    public bool AppVersionIsUpToDate { get; set; } = true;
}
