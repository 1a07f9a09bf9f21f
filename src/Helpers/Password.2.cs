/*
 * Builds a random password from a cryptographic generator by mapping each random byte to a digit,
 * a letter or a punctuation mark. It then swaps random alphanumeric positions for punctuation
 * until the requested minimum of non-alphanumeric characters is met.
 */
using System;
using System.Security.Cryptography;

namespace BrameRix.Helpers
{
    public static class Password
    {
        // https://stackoverflow.com/questions/54991494/generate-password-containing-required-number-of-non-alphanumeric-characters
        private static readonly char[] Punctuations = "!@#$%^&*()_-+=[{]};:>|./?".ToCharArray();

        public static string Generate(int length, int numberOfNonAlphanumericCharacters)
        {
            // Accepts 1 to 128 characters; the exception message is just the parameter name.
            if (length < 1 || length > 128)
            {
                throw new ArgumentException(nameof(length));
            }

            if (numberOfNonAlphanumericCharacters > length || numberOfNonAlphanumericCharacters < 0)
            {
                throw new ArgumentException(nameof(numberOfNonAlphanumericCharacters));
            }

            using var rng = RandomNumberGenerator.Create();
            var byteBuffer = new byte[length];

            rng.GetBytes(byteBuffer);

            var count = 0;
            var characterBuffer = new char[length];

            for (var iter = 0; iter < length; iter++)
            {
                // 87 is 10 digits plus 26 upper-case letters plus 26 lower-case letters plus 25
                // punctuation marks. For example, byte 200 gives 26, which is 'Q', and byte 70
                // gives 70, which is 8 past 62 and so '('.
                var i = byteBuffer[iter] % 87;

                if (i < 10)
                    characterBuffer[iter] = (char)('0' + i);
                else if (i < 36)
                    characterBuffer[iter] = (char)('A' + i - 10);
                else if (i < 62)
                    characterBuffer[iter] = (char)('a' + i - 36);
                else
                {
                    characterBuffer[iter] = Punctuations[i - 62];
                    count++;
                }
            }

            if (count >= numberOfNonAlphanumericCharacters)
                return new string(characterBuffer);

            int j;

            // Each pass turns one letter or digit into punctuation. Because the minimum cannot
            // exceed the length, a letter or digit is always left to pick until the target is
            // reached.
            for (j = 0; j < numberOfNonAlphanumericCharacters - count; j++)
            {
                int k;
                for (;;)
                {
                    k = RandomNumberGenerator.GetInt32(0, length);

                    if (char.IsLetterOrDigit(characterBuffer[k]))
                        break; 
                }
                characterBuffer[k] = Punctuations[RandomNumberGenerator.GetInt32(0, Punctuations.Length)];
            }
            return new string(characterBuffer);
        }
    }
}
