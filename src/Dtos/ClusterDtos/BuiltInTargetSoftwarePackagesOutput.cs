/*
 * Describes a built-in software package and wraps a list of them for output; SoftwarePackage
 * overrides equality so packages compare by their fields rather than by reference.
 */
using System.Text.Json.Serialization;
using BrameRix.Models;

namespace BrameRix.Dtos.ClusterDtos
{
    public class SoftwarePackage
    {
        public string SoftwareName { get; set; } = null!;
        public Version Version { get; set; } = null!;
        public string MajorVersion { get; set; } = null!;
        public SoftwareType Type { get; set; }
        public RepositoryType Repository { get; set; }

        /// <summary>
        /// True only when the other object is a SoftwarePackage with the same name, repository,
        /// type, Version (compared with ==) and MajorVersion.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is SoftwarePackage software &&
                software?.SoftwareName == SoftwareName &&
                software?.Repository == Repository &&
                software?.Type == Type &&
                software?.Version == Version &&
                software?.MajorVersion == MajorVersion)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Combines with XOR the hashes of repository, name, version and type; MajorVersion is
        /// compared in Equals but is not part of the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Repository.GetHashCode() ^ SoftwareName.GetHashCode() ^ Version.GetHashCode() ^ Type.GetHashCode();
        }
    }

    public class BuiltInTargetSoftwarePackagesOutputDto
    {
        [JsonPropertyName("packages")]
        public ICollection<SoftwarePackage> Packages { get; set; }
    }
}
