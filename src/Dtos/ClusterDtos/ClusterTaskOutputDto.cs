/*
 * Collects the outcome of a task run across cluster hosts, one ClusterHostStatus per FQDN, each
 * with a success flag and gathered host facts. The query methods filter these results by success
 * and read software versions out of the facts by reflection. They build a property name such as
 * LatestAvailableSuricataVersion from a kind, the software name and "Version", then look it up on
 * AnsibleHostFacts, ignoring case. Each query catches its own exceptions and falls back to false,
 * an empty list or null.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.AnsibleDtos;

using System.Reflection;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ClusterHostStatus
{
    [Required]
    [JsonPropertyName("fqdn")]
    public string FQDN { get; set; } = null!;

    [Required]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("facts")]
    public AnsibleHostFacts? Facts { get; set; }
}

public class ClusterTaskOutputDto
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [Required]
    [JsonPropertyName("hostsStatus")]
    public List<ClusterHostStatus> HostsStatus { get; set; } = null!;

    public List<ClusterHostStatus> GetSuccessfulHosts()
    {
        return HostsStatus.FindAll(host => host.Success);
    }
    
    public List<ClusterHostStatus> GetFailedHosts()
    {
        return HostsStatus.FindAll(host => !host.Success);
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so changes a caller makes show up in this
    /// object.
    /// </summary>
    public List<ClusterHostStatus> GetAllHosts()
    {
        return HostsStatus;
    }

    /// <summary>
    /// For "Suricata" this checks LatestAvailableSuricataVersion on every host, failed ones
    /// included.
    /// </summary>
    public bool AreAvailableTargetSoftwareVersionsUniformInHosts(string targetSoftwareName)
    {
        return AreTargetSoftwareVersionsUniformInHosts("LatestAvailable" + targetSoftwareName + "Version");
    }

    public bool AreDetectedTargetSoftwareVersionsUniformInHosts(string targetSoftwareName)
    {
        return AreTargetSoftwareVersionsUniformInHosts("Detected" + targetSoftwareName + "Version");
    }

    public bool AreInstalledTargetSoftwareVersionsUniformInHosts(string targetSoftwareName)
    {
        return AreTargetSoftwareVersionsUniformInHosts("Installed" + targetSoftwareName + "Version");
    }

    public ICollection<string> GetAvailableTargetSoftwareVersionPerHost(string targetSoftwareName)
    {
        return GetTargetSoftwareVersionPerHost(targetSoftwareName, "Available");
    }

    public ICollection<string> GetDetectedTargetSoftwareVersionPerHost(string targetSoftwareName)
    {
        return GetTargetSoftwareVersionPerHost(targetSoftwareName, "Detected");
    }
    // Helper method to check if target software versions are uniform across all hosts
    private bool AreTargetSoftwareVersionsUniformInHosts(string versionPropertyName)
    {
        try
        {
            var hosts = GetAllHosts();
            if (hosts.Count == 0) return true; // No hosts means uniform by default

            const BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance;
            // Get the first host's available version for the specified target software
            var firstHostFacts = hosts[0].Facts;
            // The BindingFlags let "suricata" find the same property as "Suricata". A name with no
            // matching property yields null, and the check returns false.
            var firstHostVersionPropertyInfo = typeof(AnsibleHostFacts) // facts is of type AnsibleHostFacts
                .GetProperty(versionPropertyName, flags);

            if (firstHostVersionPropertyInfo == null)
                return false;
                
            // If the first host has no facts, GetValue on a null target throws and the catch turns
            // that into false.
            var referenceVersion = firstHostVersionPropertyInfo.GetValue(firstHostFacts) as string;
            if (string.IsNullOrEmpty(referenceVersion))
                return false;
            
            // Check if all other hosts have the same version
            return hosts.TrueForAll(host =>
            {
                // A host without facts makes the whole set non-uniform.
                if (host.Facts == null) return false;
                
                var hostVersion = firstHostVersionPropertyInfo.GetValue(host.Facts) as string;
                // Ordinal ignore-case comparison: hosts reporting 7.0.3 and 7.0.3 give true, 7.0.3
                // and 7.0.4 give false, and a host with an empty value gives false.
                return !string.IsNullOrEmpty(hostVersion) && hostVersion.Equals(referenceVersion, 
                    StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception)
        {
            return false;
        }
    }

    private ICollection<string> GetTargetSoftwareVersionPerHost(string targetSoftwareName, string versionKind)
    {
        try
        {
            // Only successful hosts are listed here, unlike the uniformity checks, which look at
            // every host.
            var hosts = GetSuccessfulHosts();
            var versionList = new List<string>();
            if (hosts.Count == 0)
                return versionList;
            
            const BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance;
            // The caller's "Available" maps to the LatestAvailable property prefix, but the
            // returned text keeps the word "Available".
            var kind = versionKind == "Available" ? "LatestAvailable" : versionKind;
            var versionPropertyName = kind + targetSoftwareName + "Version";
            var firstHostVersionPropertyInfo = typeof(AnsibleHostFacts)
                .GetProperty(versionPropertyName, flags);
            
            foreach (var host in hosts)
            {
                if (firstHostVersionPropertyInfo != null) 
                {
                    // Each entry reads like "Host: h1, Available Suricata Version: 7.0.3". A host
                    // with null Facts makes GetValue throw, and the catch then returns an empty
                    // list rather than the lines gathered so far.
                    var version = firstHostVersionPropertyInfo.GetValue(host.Facts) as string;
                    versionList.Add($"Host: {host.FQDN}, {versionKind} {targetSoftwareName} Version: {version}");
                }
                else
                {
                    // Without a matching property, each host gets an "Unknown Software" line, so
                    // the list still has one entry per successful host.
                    versionList.Add($"Host: {host.FQDN}, Unknown Software: {targetSoftwareName}");
                }
            }
            
            return versionList;
        }
        catch (Exception)
        {
            return [];
        }
    }

    public Version? GetLatestTargetSoftwareVersionAcrossHosts(string targetSoftwareName)
    {
        try
        {
            var hosts = GetSuccessfulHosts();
            if (hosts.Count == 0)
                return null;

            Version? latest = null;

            foreach (var host in hosts)
            {
                string? latestAvailableTargetSoftwareVersion = null;

                // Names match case-insensitively, and only these two are known. Any other name
                // leaves every value null, so the method returns null.
                if (targetSoftwareName.ToLower() == "Suricata".ToLower())
                    latestAvailableTargetSoftwareVersion = host.Facts?.LatestAvailableSuricataVersion;
                else if (targetSoftwareName.ToLower() == "Filebeat".ToLower())
                    latestAvailableTargetSoftwareVersion = host.Facts?.LatestAvailableFilebeatVersion;

                // Version.TryParse needs at least major.minor, so "7.0.3" and "7.0" parse while
                // "7" and null are skipped. The comparison is numeric, so 7.0.10 beats 7.0.9,
                // which string ordering would not.
                if (Version.TryParse(latestAvailableTargetSoftwareVersion, out var v))
                {
                    // keep the maximum as we iterate
                    if (latest is null || v > latest)
                        latest = v;
                }
            }

            return latest;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
