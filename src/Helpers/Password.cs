/*
 * Builds a random password from bytes of the system cryptographic random generator, mapping each
 * byte to a digit, letter or punctuation mark. It then tops up punctuation until the requested
 * minimum count is reached.
 */
using System.Security.Cryptography;

namespace BrameRix.Helpers;

public static class Password
{
    private static readonly char[] Punctuations = "!@#$%^&*()_-+=[{]};:>|./?".ToCharArray();

    /// <summary>
    /// Generates a cryptographically random password.
    /// </summary>
    /// <param name="length">Generated Password length</param>
    /// <param name="numberOfNonAlphanumericCharacters">Number of password non-alphanumeric characters (i.e: @#$^ etc...)</param>
    /// <returns>String - On Success, Otherwise ArgumentException is thrown</returns>
    public static string Generate(int length, int numberOfNonAlphanumericCharacters) {
        if (length < 1 || length > 128) {
            throw new ArgumentException("length");
        }

        if (numberOfNonAlphanumericCharacters > length || numberOfNonAlphanumericCharacters < 0) {
            throw new ArgumentException(nameof(numberOfNonAlphanumericCharacters));
        }

        using var rng = RandomNumberGenerator.Create();
        var data = new byte[length];

        rng.GetBytes(data);

        var numberOfNonAlphanumericCharactersInPassword = 0;
        var passwordChars = new char[length];
        for (var i = 0; i < length; i++)
        {
            // 87 is 10 digits plus 26 upper-case letters plus 26 lower-case letters plus the 25
            // punctuation marks. For example, byte 200 gives 200 % 87 = 26, which lands on 'Q'.
            var passwordCharMapValue = data[i] % 87;

            if (passwordCharMapValue < 10)
            {
                passwordChars[i] = (char)('0' + passwordCharMapValue);
            }
            else if (passwordCharMapValue < 10 + 26)
            {
                passwordChars[i] = (char)('A' + passwordCharMapValue - 10);
            }
            else if (passwordCharMapValue < 10 + 26 + 26)
            {
                passwordChars[i] = (char)('a' + passwordCharMapValue - 10 - 26);
            }
            else
            {
                passwordChars[i] = Punctuations[passwordCharMapValue - 10 - 26 - 26];
                numberOfNonAlphanumericCharactersInPassword++;
            }
        }

        // The count is a minimum: extra punctuation from the first pass is kept, not removed.
        if (numberOfNonAlphanumericCharactersInPassword >= numberOfNonAlphanumericCharacters)
        {
            return new string(passwordChars);
        }

        int index;

        // Each pass turns one letter or digit into punctuation, so the count rises by one per
        // pass. Since the minimum is at most the length, the retry loop always has a letter or
        // digit left to find.
        for (var i = 0; i < numberOfNonAlphanumericCharacters - numberOfNonAlphanumericCharactersInPassword; i++)
        {
            do
            {
                index = RandomNumberGenerator.GetInt32(0, length);
            } while (!char.IsLetterOrDigit(passwordChars[index]));

            passwordChars[index] = Punctuations[RandomNumberGenerator.GetInt32(0, Punctuations.Length)];
        }

        return new string(passwordChars);
    }
}
