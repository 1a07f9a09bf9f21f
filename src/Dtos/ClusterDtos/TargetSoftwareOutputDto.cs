/*
 * State of one target software on a cluster: its configured and available versions, whether a
 * newer one exists, whether hosts agree on current and latest versions, and whether its
 * configuration profile needs upgrading.
 */
using BrameRix.Models;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{

    public class TargetSoftwareOutputDto
    {
        public string Name { get; set; }
        public string? MajorVersion { get; set; }
        public string Version { get; set; }
        public ICollection<string> AvailableVersions { get; set; }
        public bool NewVersionAvailable { get; set; }
        public string? LatestAvailableVersion { get; set; }
        public bool AllHostsReportingSameLatestVersion { get; set; }
        public bool AllHostsReportingSameCurrentVersion { get; set; }
        public SoftwareType Type { get; set; }
        public RepositoryType Repository { get; set; }
        public bool NeedsConfigurationProfileUpgrade { get; set; }
    }
}
