/*
 * Turns seed text into a repeatable GUID string by hashing its UTF-8 bytes with SHA-256,
 * formatting the first 16 bytes, and stamping version 4 and variant digits; it also creates random
 * GUIDs.
 */
using System.Security.Cryptography;
using System.Text;

using BrameRix.Services.Interfaces;

namespace BrameRix.Services;

public class GuidGenerator : IGuidGenerator
{
    private const int GuidByteLength = 16;
    private const int GuidStringLength = 36;
    private const int VersionCharIndex = 14;
    private const int VariantCharIndex = 19;

    public Guid NewGuid() => Guid.NewGuid();

    public string GenerateGuidFromSeed(string seed)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));

        Span<char> chars = stackalloc char[GuidStringLength];
        new Guid(hash.AsSpan(0, GuidByteLength)).TryFormat(chars, out _);
        // In the 36-character hyphenated form, index 14 is the version digit and index 19 the
        // variant digit, so each overwrite replaces four hash bits.
        chars[VersionCharIndex] = '4';
        chars[VariantCharIndex] = '8';

        return new string(chars);
    }
}
