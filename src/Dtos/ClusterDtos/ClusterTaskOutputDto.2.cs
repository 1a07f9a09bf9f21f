using BrameRix.Dtos.AnsibleDtos;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ClusterTaskOutputDto
{
    [JsonPropertyName("id")]
    public Int64? Id { get; set; }

    [JsonPropertyName("hostsStatus")]
    [Required]
    public List<ClusterHostStatus> HostsStatus { get; set; }

    /// <summary>
    /// Retrieves a list of hosts that were successfully operated on (Success = true).
    /// </summary>
    /// <returns>The hosts of HostsStatus whose operation succeeded.</returns>
    public List<ClusterHostStatus> GetSuccessfulHosts()
    {
        return HostsStatus.FindAll(host => host.Success);
    }

    /// <summary>
    /// Retrieves a list of hosts that were not successfully operated on (Success = false).
    /// </summary>
    /// <returns>The hosts of HostsStatus whose operation failed.</returns>
    public List<ClusterHostStatus> GetFailedHosts()
    {
        return HostsStatus.FindAll(host => !host.Success);
    }

    /// <summary>
    /// Retrieves a list of all hosts that were operated on (Success = true and Success = false).
    /// </summary>
    /// <returns>The original list of HostsStatus.</returns>
    public List<ClusterHostStatus> GetAllHosts()
    {
        return HostsStatus;
    }

    /// <summary>
    /// Checks if the available version of a certain target software is identical on all cluster hosts.
    /// </summary>
    /// <param name="targetSoftwareName">Target software name.</param>
    /// <returns>True if the available version is identical on all cluster hosts, false otherwise.</returns>
    public bool AreAvailableTargetSoftwareVersionsUniformInHosts(string targetSoftwareName)
    {
        try
        {
            List<ClusterHostStatus> allHosts = GetAllHosts();

            if (allHosts.Count == 0)
            {
                return true;
            }

            string facts_prop = $"LatestAvailable{targetSoftwareName}Version";
            PropertyInfo propertyInfo = typeof(AnsibleHostFacts).GetProperty(facts_prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (propertyInfo == null)
            {
                return false;
            }

            string referenceVersion = propertyInfo.GetValue(allHosts[0].Facts) as string;

            if (string.IsNullOrEmpty(referenceVersion))
            {
                return false;
            }

            return allHosts.TrueForAll(host =>
            {
                if (host.Facts == null)
                {
                    return false;
                }

                string currentVersion = propertyInfo.GetValue(host.Facts) as string;

                return !string.IsNullOrEmpty(currentVersion) && currentVersion.Equals(referenceVersion, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the installed version of a certain target software is identical on all cluster hosts.
    /// </summary>
    /// <param name="targetSoftwareName">Target software name.</param>
    /// <returns>True if the installed version is identical on all cluster hosts, false otherwise.</returns>
    public bool AreInstalledTargetSoftwareVersionsUniformInHosts(string targetSoftwareName)
    {
        try
        {
            List<ClusterHostStatus> allHosts = GetAllHosts();

            if (allHosts.Count == 0)
            {
                return true;
            }

            string facts_prop = $"Installed{targetSoftwareName}Version";
            PropertyInfo propertyInfo = typeof(AnsibleHostFacts).GetProperty(facts_prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (propertyInfo == null)
            {
                return false;
            }

            string referenceVersion = propertyInfo.GetValue(allHosts[0].Facts) as string;

            if (string.IsNullOrEmpty(referenceVersion))
            {
                return false;
            }

            return allHosts.TrueForAll(host =>
            {
                if (host.Facts == null)
                {
                    return false;
                }

                string currentVersion = propertyInfo.GetValue(host.Facts) as string;

                return !string.IsNullOrEmpty(currentVersion) && currentVersion.Equals(referenceVersion, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Retrieves the latest available version of a specified target software on each host where the operation (e.g., cluster scan) succeeded,
    /// as strings in the format "Host: {{HostFQDNAddress}}, Available {{TargetSoftwareName}} Version: {{Version}}".
    /// </summary>
    /// <param name="targetSoftwareName">Specifies if you are targeting Suricata or Filebeat.</param>
    /// <returns>A collection of available versions for the specified target software, or an empty collection on error.</returns>
    public ICollection<string> GetAvailableTargetSoftwareVersionPerHost(string targetSoftwareName)
    {
        try
        {
            List<ClusterHostStatus> allHosts = GetSuccessfulHosts();

            List<string> availableTargetSoftwareVersionPerHost = new List<string>();

            if (allHosts.Count == 0)
            {
                return availableTargetSoftwareVersionPerHost;
            }

            foreach (ClusterHostStatus host in allHosts)
            {
                if (targetSoftwareName.ToLower() == "Suricata".ToLower())
                {
                    availableTargetSoftwareVersionPerHost.Add($"Host: {host.FQDN}, Available Suricata Version: {host.Facts?.LatestAvailableSuricataVersion}");
                }

                else if (targetSoftwareName.ToLower() == "Filebeat".ToLower())
                {
                    availableTargetSoftwareVersionPerHost.Add($"Host: {host.FQDN}, Available Filebeat Version: {host.Facts?.LatestAvailableFilebeatVersion}");
                }

                else
                {
                    availableTargetSoftwareVersionPerHost.Add($"Host: {host.FQDN}, Unknown Software: {targetSoftwareName}");
                }
            }

            return availableTargetSoftwareVersionPerHost;
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Finds the latest (most recent) version of a Target Software (Suricata or Filebeat) 
    /// across all hosts where the operation (e.g., cluster scan), succeeded.
    /// This is done by parsing the versions into a System.Version class and comparing them.
    /// </summary>
    /// <param name="targetSoftwareName">Target Software Name.</param>
    /// <returns>
    /// The numerically largest System.Version across all hosts, 
    /// otherwise null.
    /// </returns>
    public Version GetLatestTargetSoftwareVersionAcrossHosts(string targetSoftwareName)
    {
        try
        {
            List<ClusterHostStatus> allHosts = GetSuccessfulHosts();
            
            if (allHosts.Count == 0)
            {
                return null;
            }

            Version maxVersion = null;

            foreach (ClusterHostStatus host in allHosts)
            {
                string targetSoftwareVersion = null;

                if (targetSoftwareName.ToLower() == "Suricata".ToLower())
                {
                    targetSoftwareVersion = host.Facts?.LatestAvailableSuricataVersion;
                }

                else if (targetSoftwareName.ToLower() == "Filebeat".ToLower())
                {
                    targetSoftwareVersion = host.Facts?.LatestAvailableFilebeatVersion;
                }

                if (Version.TryParse(targetSoftwareVersion, out Version validVersion))
                {
                    if (maxVersion == null || validVersion > maxVersion)
                    {
                        maxVersion = validVersion;
                    }
                }
            }

            return maxVersion;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
