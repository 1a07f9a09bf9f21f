/*
 * Helpers the cluster jobs use: the random API key each sensor host is given when it joins a
 * cluster, which the host later presents when it calls back.
 */
using System.Security.Cryptography;

namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// A new host API key: 32 bytes from the cryptographic random generator, Base64-encoded
    /// (44 characters). Every call gives a different key.
    /// </summary>
    public static string GenerateRandomHostApiKey()
    {
        var randomBytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomBytes);
        }
        return Convert.ToBase64String(randomBytes);
    }
}
