/*
 * Derives a short, stable identifier from a canonical string for use in payload file names. It
 * hashes the string's UTF-8 bytes with SHA-256, renders them as lowercase hex and keeps the first
 * 16 characters, so equal inputs always give equal identifiers.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrameRix.Infrastructure.GeneratedFileCaching;

/// <summary>
/// Naming helpers for generated payload files.
/// </summary>
public static class GeneratedFileCacheEntryNames
{
  /// <summary>
  /// Length of the digest returned by <see cref="Digest"/>.
  /// </summary>
  public const int DigestLength = 16;

  /// <summary>
  /// SHA-256 hex string truncated to 16 characters as a file-suitable identifier.
  /// </summary>
  public static string Digest(string canonicalForm)
  {
    ArgumentNullException.ThrowIfNull(canonicalForm);
    // Sixteen hex characters cover the first 8 of the hash's 32 bytes.
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalForm));
    // Lowercase hex ([0-9a-f]) keeps the digest filesystem-safe on every platform, unlike Base64.
    return Convert.ToHexStringLower(hash)[..DigestLength];
  }
}
