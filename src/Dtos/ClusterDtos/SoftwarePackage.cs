/*
 * Value type for a software package whose equality covers name, repository, type, version and
 * major version, plus a wrapper that lists built-in packages.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class SoftwarePackage
{
    public string? SoftwareName { get; set; }
    public Version? Version { get; set; }
    public string? MajorVersion { get; set; }
    public SoftwareType Type { get; set; }
    public RepositoryType Repository { get; set; }

    /// <summary>
    /// Version is compared with its own == operator, which compares numeric components, so two
    /// separately parsed 7.0.3 values are equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is SoftwarePackage software 
            && software?.SoftwareName == SoftwareName
            && software?.Repository == Repository 
            && software?.Type == Type
            && software?.Version == Version
            && software?.MajorVersion == MajorVersion
        )
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// MajorVersion is left out of the hash, which stays consistent with Equals. SoftwareName and
    /// Version must be non-null before the package is hashed, for example when it is added to a
    /// HashSet.
    /// </summary>
    public override int GetHashCode()
    {
        return Repository.GetHashCode() ^ SoftwareName!.GetHashCode() ^ Version!.GetHashCode() ^ Type.GetHashCode();
    }
}

public class BuiltInTargetSoftwarePackagesOutputDto
{
    [JsonPropertyName("packages")]
    public ICollection<SoftwarePackage>? Packages { get; set; }
}
