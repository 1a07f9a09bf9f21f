/*
 * Encrypts and decrypts strings with AES-256 using a key read once from configuration. The same
 * routine also protects ASP.NET Core data-protection key XML through IXmlEncryptor and
 * IXmlDecryptor. Each string encryption yields base64 of a fresh IV followed by the ciphertext,
 * and Decrypt splits that layout back apart, so the two string methods must stay in step. SSH key
 * pairs come from running the host's ssh-keygen into temporary files, with the type and size taken
 * from configuration and checked before the process starts.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Options;

namespace BrameRix.Services
{
    /// <summary>
    /// Holds the full text of the private key file and of the .pub file as ssh-keygen wrote them.
    /// </summary>
    public record SshKeyPair(string PrivateKey, string PublicKey);

    public class EncryptionService : IEncryptionService, IXmlEncryptor, IXmlDecryptor
    {
        private readonly AppConfig _appConfig;
        private readonly ILogger<EncryptionService> _logger;
        /// <summary>
        /// Decoded from the hex EncryptionKey setting; its 32-byte length selects AES-256 for every
        /// call.
        /// </summary>
        private readonly byte[] _encryptionKeyBytes;

        /// <summary>
        /// Validates the key on construction rather than at the first encryption. A 64-character
        /// hex string gives the required 32 bytes; a 32-character one gives 16 bytes and is
        /// rejected. Because the length check sits inside the try, a wrong length and non-hex text
        /// both surface as the "Invalid encryption key format" ArgumentException, with the original
        /// as the inner exception.
        /// </summary>
        public EncryptionService(
            IServiceProvider serviceProvider)
        {
            _appConfig = serviceProvider.GetRequiredService<IOptions<AppConfig>>().Value;
            _logger = serviceProvider.GetRequiredService<ILogger<EncryptionService>>();

            if (string.IsNullOrEmpty(_appConfig.EncryptionKey))
            {
                _logger.LogError("EncryptionKey is not configured in app settings");
                throw new ArgumentException("EncryptionKey is not configured in app settings");
            }

            try
            {
                _encryptionKeyBytes = Convert.FromHexString(_appConfig.EncryptionKey);

                if (_encryptionKeyBytes.Length != 32)
                {
                    throw new ArgumentException("Encryption key must be 32 bytes (64 hex characters)");
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid encryption key format. Must be valid hex string", ex);
            }
        }

        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentException("Plain text is required");
            }

            // Aes.Create picks a random IV on each call, so encrypting the same text twice gives
            // different output.
            using var aes = Aes.Create();
            using var encryptor = aes.CreateEncryptor(_encryptionKeyBytes, aes.IV);
            using var ms = new MemoryStream();

            // Write IV first
            ms.Write(aes.IV, 0, aes.IV.Length);

            // The inner usings must close before ToArray, because disposing the CryptoStream
            // writes the final padded block; ToArray still works on the closed MemoryStream. With
            // the default CBC mode and PKCS7 padding, "hello" (5 UTF-8 bytes) becomes 16
            // ciphertext bytes: 32 bytes with the IV, or 44 base64 characters.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            return Convert.ToBase64String(ms.ToArray());
        }

        // Sonarlint_Disable_Next_Line S2333 (Partial classes aren't suitable here)
        public EncryptedXmlInfo Encrypt(XElement plaintextElement)
        {
            // Serialize the XML to a string
            var plaintext = plaintextElement.ToString();

            // Encrypt using our algorithm
            string encryptedData = Encrypt(plaintext);

            // Create the output XML structure
            var encryptedElement = new XElement("encryptedKey",
                new XAttribute("requiresDecryption", true),
                encryptedData);

            _logger.LogDebug("Data protection key encrypted successfully");
            // The recorded decryptor type tells data protection which class to create when it
            // reads this key back, and the IServiceProvider constructor allows that.
            return new EncryptedXmlInfo(encryptedElement, typeof(EncryptionService));
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentException("Cipher text is required");
            }

            try
            {
                var fullCipher = Convert.FromBase64String(cipherText);
                using var aes = Aes.Create();

                // The IV length equals the block size, 128 / 8 = 16 bytes, matching what Encrypt
                // wrote. Shorter input cannot hold an IV, and its ArgumentException passes through
                // the catches below unchanged.
                var iv = new byte[aes.BlockSize / 8];
                if (fullCipher.Length < iv.Length)
                {
                    // Sonarlint_Disable_Next_Line S112 (Generic exceptions are ok here)
                    throw new ArgumentException("Invalid cipher text");
                }

                Array.Copy(fullCipher, 0, iv, 0, iv.Length);

                using var decryptor = aes.CreateDecryptor(_encryptionKeyBytes, iv);
                using var ms = new MemoryStream(fullCipher, iv.Length, fullCipher.Length - iv.Length);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var sr = new StreamReader(cs);

                // A wrong key or corrupted data typically fails the padding check here with a
                // CryptographicException, which is rewrapped below.
                return sr.ReadToEnd();
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid cipher text format, encrypted text must be base64 encoded.");
            }
            catch (CryptographicException)
            {
                // The stored value can no longer be decrypted. The two realistic causes are
                // (a) EncryptionKey in appsettings changed since the value was written, or
                // (b) this installation's EncryptionKey is not the key baked into the restored
                //     database - e.g, backup taken on another installation/environment.
                throw new ArgumentException("Decryption failed - the stored value could not be decrypted with the configured EncryptionKey: either that is not the key the value was encrypted with (it was rotated, or this installation was restored from a backup taken with a different key), or the stored value is corrupted.");
            }
        }

        /// <summary>
        /// Reads the element's text, which holds the base64 string written by Encrypt(XElement),
        /// and parses the decrypted result as the original key XML.
        /// </summary>
        public XElement Decrypt(XElement encryptedElement)
        {
            // Get the encrypted data from the element
            string encryptedValue = encryptedElement.Value;

            // Decrypt using our algorithm
            string decryptedXml = Decrypt(encryptedValue);

            // Parse back into XML
            _logger.LogDebug("Data protection key decrypted successfully");
            return XElement.Parse(decryptedXml);
        }

        public async Task<SshKeyPair> GenerateSshKeyPairBasedOnAppConfigurationsAsync()
        {
            // Only the exact, case-sensitive value "RSA" selects RSA; any other setting, "rsa"
            // included, selects ECDSA.
            SshKeyType sshKeyType = (_appConfig.AdvancedSettings.SSHKeyType == "RSA") ? SshKeyType.RSA : SshKeyType.ECDSA;
            int sshKeySize = (_appConfig.AdvancedSettings.SSHKeySize);

            // An ECDSA size above 521, such as an RSA-style 4096, becomes 256. Sizes up to 521
            // pass unchanged, so 300 still reaches GenerateEcdsaKeyPairAsync and is rejected
            // there.
            if (sshKeyType == SshKeyType.ECDSA && sshKeySize > 521)
            {
                _logger.LogWarning("Replacing invalid SSH ECDSA key size of {Size} with 256, please update your settings with a valid key size setting for ECDSA.", sshKeySize);
                sshKeySize = 256;
            }

            // Generating the key pair, this may throw an exception
            var keyPair = await GenerateSshKeyPairAsync(
                sshKeyType,
                sshKeySize,
                "BrameRix-Cluster");

            return keyPair;
        }

        public const string SshKeygenNotFoundMessage =
            "ssh-keygen was not found on the BrameRix host, so SSH key pairs for managed hosts cannot be generated. " +
            "Please install it - the openssh-client package on Debian/Ubuntu, or openssh-clients on RHEL, AlmaLinux, " +
            "Rocky Linux, Oracle Linux, CentOS Stream and Amazon Linux.";

        public async Task<SshKeyPair> GenerateSshKeyPairAsync(SshKeyType keyType, int keySize, string comment)
        {
            switch (keyType)
            {
                case SshKeyType.RSA:
                    return await GenerateRsaKeyPairAsync(keySize, comment);
                case SshKeyType.ECDSA:
                    return await GenerateEcdsaKeyPairAsync(keySize, comment);
                default:
                    throw new ArgumentException("Unsupported key type");
            }
        }

        private async Task<SshKeyPair> GenerateRsaKeyPairAsync(int keySize, string comment)
        {
            // Accepts 2048 through 16384 bits inclusive, so 4096 passes and 1024 throws.
            if (keySize < 2048)
            {
                throw new ArgumentException("RSA key size must be at least 2048 bits");
            }

            if (keySize > 16384)
            {
                throw new ArgumentException("RSA key size must not exceed 16384 bits");
            }

            if (string.IsNullOrEmpty(comment))
            {
                throw new ArgumentException("Comment is required");
            }

            return await GenerateKeyPairUsingSshKeygenAsync("rsa", keySize, comment);
        }

        private async Task<SshKeyPair> GenerateEcdsaKeyPairAsync(int keySize, string comment)
        {
            if (keySize != 256 && keySize != 384 && keySize != 521)
            {
                throw new ArgumentException("ECDSA key size must be 256, 384, or 521");
            }

            if (string.IsNullOrEmpty(comment))
            {
                throw new ArgumentException("Comment is required");
            }

            return await GenerateKeyPairUsingSshKeygenAsync("ecdsa", keySize, comment);
        }

        private async Task<SshKeyPair> GenerateKeyPairUsingSshKeygenAsync(string keyType, int keySize, string comment)
        {
            // A null or empty lookup result is treated as ssh-keygen being absent, and the install
            // hint is thrown before any temp path exists.
            var sshKeygenPath = Utils.GetCommandPath("ssh-keygen");
            if (string.IsNullOrEmpty(sshKeygenPath))
                throw new InvalidOperationException(SshKeygenNotFoundMessage);

            // ssh-keygen writes the private key at this random temp path and the public key beside
            // it with .pub appended.
            var keyPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = sshKeygenPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Each argument is added separately, so a comment or path containing spaces
                // reaches ssh-keygen as one argument without shell quoting.
                foreach (var argument in new[] { "-t", keyType, "-b", keySize.ToString(), "-C", comment, "-f", keyPath, "-N", "" })
                    startInfo.ArgumentList.Add(argument);

                using (System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo))
                {
                    if (process == null)
                        throw new InvalidOperationException("Failed to start ssh-keygen process");

                    var output = await process.StandardOutput.ReadToEndAsync();
                    var error = await process.StandardError.ReadToEndAsync();

                    await process.WaitForExitAsync();

                    if (process?.ExitCode != 0)
                        throw new InvalidOperationException($"ssh-keygen failed: {error}, output: {output}");

                    if (!File.Exists(keyPath) || !File.Exists(keyPath + ".pub"))
                        throw new InvalidOperationException($"Key files were not generated, output: {output}");

                    var privateKey = await File.ReadAllTextAsync(keyPath);
                    var publicKey = await File.ReadAllTextAsync(keyPath + ".pub");

                    return new SshKeyPair(privateKey, publicKey);
                }
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Only other exception types, such as a failed process start or file read, are
                // wrapped, so every failure reaches the caller as an InvalidOperationException.
                throw new InvalidOperationException($"Failed to generate {keyType} key pair: {ex.Message}", ex);
            }
            finally
            {
                // Cleanup temporary files
                try
                {
                    // Runs on success and failure alike, and only deletes files that exist.
                    if (File.Exists(keyPath))
                    {
                        await Utils.SecureDeleteAsync(keyPath);
                    }
                    if (File.Exists(keyPath + ".pub"))
                    {
                        await Utils.SecureDeleteAsync(keyPath + ".pub");
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup errors are only logged, so they never replace the returned key pair
                    // or an exception already in flight.
                    _logger.LogWarning(ex, "Failed to cleanup temporary key files at {KeyPath}, Error Message: {Msg}", keyPath, ex.Message);
                }
            }
        }
    }
}
