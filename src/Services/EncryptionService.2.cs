/*
 * Encrypts and decrypts strings with AES under a 32-byte key read as hex from AppConfig. It also
 * acts as the XML encryptor and decryptor for ASP.NET Core data protection keys, putting that
 * string ciphertext inside an encryptedKey element. Each ciphertext is the base64 of a random IV
 * followed by the encrypted text, so Decrypt takes off the first 16 bytes before decrypting the
 * rest. SSH key pairs come from running ssh-keygen against a temporary path, reading the two files
 * it writes, and deleting them afterwards.
 */
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;
using BrameRix.SignalRHubs;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Options;
using MySqlConnector;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BrameRix.Services
{
    /// <summary>
    /// Holds the private key file text and the public key line exactly as ssh-keygen wrote them to
    /// disk.
    /// </summary>
    public record SshKeyPair(string PrivateKey, string PublicKey);

    public class EncryptionService : IEncryptionService, IXmlEncryptor, IXmlDecryptor
    {
        private readonly ILogger<EncryptionService> _logger;
        private readonly AppConfig _appConfig;
        /// <summary>
        /// Raw AES-256 key, decoded once in the constructor and used by every Encrypt and Decrypt
        /// call, so changing the configured key stops earlier ciphertexts from decrypting
        /// correctly.
        /// </summary>
        private readonly byte[] _encryptionKeyBytes;

        /// <summary>
        /// Resolves the options and the logger from the provider, and throws ArgumentException when
        /// the key is missing, is not hex, or does not decode to 32 bytes.
        /// </summary>
        public EncryptionService(IServiceProvider serviceProvider)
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

                // This exception is thrown inside the try, so the catch below wraps it; callers
                // see the hex-format message with the length message as InnerException. For
                // example, a 62-character key decodes to 31 bytes and ends up here.
                if (_encryptionKeyBytes.Length != 32) // 256 bits in bytes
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
                throw new ArgumentException("Plain text is required");

            // Aes.Create defaults to CBC with PKCS7 padding and 128-bit blocks, and reading aes.IV
            // generates a random IV, so encrypting the same text twice gives different output.
            using var aes = Aes.Create();
            using var encryptor = aes.CreateEncryptor(_encryptionKeyBytes, aes.IV);
            // The IV is stored unencrypted ahead of the ciphertext because Decrypt has to read it
            // back from the first 16 bytes.
            using var ms = new MemoryStream();

            // Write the IV first
            ms.Write(aes.IV, 0, aes.IV.Length);

            // Disposing the writer and the CryptoStream flushes the final padded block before
            // ToArray runs; ToArray still works on the MemoryStream after it has been closed.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            // For example, 5 ASCII characters give a 16-byte IV plus one 16-byte padded block,
            // which is 32 bytes and 44 base64 characters.
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Data-protection entry point: it serializes the whole element to text, encrypts it with
        /// the string overload, and stores the base64 result as the element content. The decryptor
        /// type returned here tells data protection to build EncryptionService to read the element
        /// back.
        /// </summary>
        public EncryptedXmlInfo Encrypt(XElement plaintextElement)
        {
            var plaintext = plaintextElement.ToString();
            var ciphertext = Encrypt(plaintext);
            var encryptedElement = new XElement("encryptedKey",
                new XAttribute("requiresDecryption", "true"),
                ciphertext);

            _logger.LogDebug("Data protection key encrypted successfully");

            return new EncryptedXmlInfo(encryptedElement, typeof(EncryptionService));
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentException("Cipher text is required");

            try
            {
                var fullCipher = Convert.FromBase64String(cipherText);

                using var aes = Aes.Create();
                // BlockSize is 128 bits, so the IV buffer is 16 bytes.
                var iv = new byte[aes.BlockSize / 8];  // AES uses 128-bit (16-byte) IV

                // This ArgumentException is not caught by the catch clauses below, so it reaches
                // the caller unchanged.
                if (fullCipher.Length < iv.Length)
                    throw new ArgumentException("Invalid cipher text");

                Array.Copy(fullCipher, 0, iv, 0, iv.Length);

                using var decryptor = aes.CreateDecryptor(_encryptionKeyBytes, iv);
                // Starts at offset 16 so that only the bytes after the IV are decrypted.
                using var ms = new MemoryStream(fullCipher, iv.Length, fullCipher.Length - iv.Length);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var sr = new StreamReader(cs);

                return sr.ReadToEnd();
            }
            catch (FormatException)
            {
                // Convert.FromBase64String throws FormatException for input that is not base64.
                throw new ArgumentException("Invalid cipher text format, encrypted text must be base64 encoded.");
            }
            catch (CryptographicException)
            {
                // A mismatched key or altered bytes show up as a CryptographicException, usually
                // when the padding is removed.
                throw new ArgumentException("Decryption failed - data may be corrupted or key may be wrong");
            }
        }

        /// <summary>
        /// Reads the base64 text content of the encryptedKey element, ignores the
        /// requiresDecryption attribute, and parses the decrypted text back into an element.
        /// </summary>
        public XElement Decrypt(XElement encryptedElement)
        {
            var ciphertext = encryptedElement.Value;
            var plaintext = Decrypt(ciphertext);

            _logger.LogDebug("Data protection key decrypted successfully");

            return XElement.Parse(plaintext);
        }

        public async Task<SshKeyPair> GenerateSshKeyPairBasedOnAppConfigurationsAsync()
        {
            // Only the exact, case-sensitive value "RSA" selects RSA; any other value, including
            // null, selects ECDSA.
            SshKeyType keyType = _appConfig.AdvancedSettings.SSHKeyType == "RSA" ? SshKeyType.RSA : SshKeyType.ECDSA;
            int keySize = _appConfig.AdvancedSettings.SSHKeySize;

            // Only sizes above 521 are replaced, so 4096 becomes 256, while an in-range but
            // invalid size such as 300 passes through and is rejected by
            // GenerateEcdsaKeyPairAsync.
            if (keyType is SshKeyType.ECDSA && keySize > 521)
            {
                _logger.LogWarning("Replacing invalid SSH ECDSA key size of {Size} with 256, please update your settings with a valid key size setting for ECDSA.", keySize);
                keySize = 256;
            }

            var result = await GenerateSshKeyPairAsync(keyType, keySize, "BrameRix-Cluster");

            return result;
        }

        /// <summary>
        /// Every failure, including the size checks, is rethrown as InvalidOperationException
        /// carrying the inner message, so validation errors reach callers as
        /// InvalidOperationException, not ArgumentException.
        /// </summary>
        public async Task<SshKeyPair> GenerateSshKeyPairAsync(SshKeyType keyType, int keySize, string comment)
        {
            try
            {
                return keyType switch
                {
                    SshKeyType.RSA => await GenerateRsaKeyPairAsync(keySize, comment),
                    SshKeyType.ECDSA => await GenerateEcdsaKeyPairAsync(keySize, comment),
                    _ => throw new ArgumentException("Unsupported key type")
                };
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to generate SSH key pair: " + ex.Message, ex);
            }
        }

        private async Task<SshKeyPair> GenerateRsaKeyPairAsync(int keySize, string comment)
        {
            // Accepts RSA sizes from 2048 to 16384 bits inclusive.
            if (keySize < 2048)
                throw new ArgumentException("RSA key size must be at least 2048 bits");

            if (keySize > 16384)
                throw new ArgumentException("RSA key size must not exceed 16384 bits");

            if (string.IsNullOrEmpty(comment))
                throw new ArgumentException("Comment is required");

            var result = await GenerateKeyPairUsingSshKeygenAsync("rsa", keySize, comment);
            return result;
        }

        private async Task<SshKeyPair> GenerateEcdsaKeyPairAsync(int keySize, string comment)
        {
            // Only the three curve sizes that ssh-keygen accepts for ecdsa are allowed.
            if (!new[] { 256, 384, 521 }.Contains(keySize))
                throw new ArgumentException("ECDSA key size must be 256, 384, or 521");

            if (string.IsNullOrEmpty(comment))
                throw new ArgumentException("Comment is required");

            var result = await GenerateKeyPairUsingSshKeygenAsync("ecdsa", keySize, comment);
            return result;
        }

        private async Task<SshKeyPair> GenerateKeyPairUsingSshKeygenAsync(string keyType, int keySize, string comment)
        {
            // A null or empty path means ssh-keygen could not be located.
            var sshKeygenPath = Utils.GetCommandPath("ssh-keygen");

            if (string.IsNullOrEmpty(sshKeygenPath))
            {
                throw new InvalidOperationException("ssh-keygen command was not found in system, please make sure it is installed.");
            }

            // Create temp paths
            var keyPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // keyPath is a random name in the temp directory and is not created here; ssh-keygen
            // writes the private key there and the public key to keyPath plus ".pub".
            try
            {
                // Configure process
                var startInfo = new ProcessStartInfo
                {
                    FileName = sshKeygenPath,
                    ArgumentList = { "-t", keyType, "-b", keySize.ToString(), "-C", comment, "-f", keyPath, "-N", "" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // ArgumentList passes each item as a separate argument with no shell parsing, so
                // the comment and path need no quoting. The empty string after -N asks for no
                // passphrase, so ssh-keygen does not prompt.
                using var process = Process.Start(startInfo);

                if (process == null)
                {
                    throw new InvalidOperationException("Failed to start ssh-keygen process");
                }

                // Wait for process to complete
                var output = await process.StandardOutput.ReadToEndAsync();
                // Both streams are read to the end before waiting for exit, and their text goes
                // into the failure messages below.
                var error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                if (process?.ExitCode != 0)
                {
                    throw new InvalidOperationException("ssh-keygen failed: " + error + ", output: " + output);
                }

                // Read generated key files
                if (!File.Exists(keyPath) || !File.Exists(keyPath + ".pub"))
                {
                    throw new InvalidOperationException("Key files were not generated, output: " + output);
                }

                // Because of -N, the private key is unencrypted; both files are read into memory
                // before the finally block deletes them.
                var privateKey = await File.ReadAllTextAsync(keyPath);
                var publicKey = await File.ReadAllTextAsync(keyPath + ".pub");

                return new SshKeyPair(privateKey, publicKey);
            }
            catch (Exception ex)
            {
                // Adds the key type to the message, and GenerateSshKeyPairAsync wraps it again,
                // giving for example "Failed to generate SSH key pair: Failed to generate rsa key
                // pair: ssh-keygen failed: ...".
                throw new InvalidOperationException($"Failed to generate {keyType} key pair: " + ex.Message, ex);
            }
            finally
            {
                // Clean up temporary files
                try
                {
                    // Runs on both success and failure, and checks each file separately because
                    // ssh-keygen may have written one file or none.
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
                    // Cleanup errors are logged instead of thrown, so they cannot replace the
                    // returned key pair or an exception already in flight.
                    _logger.LogWarning(ex, "Failed to cleanup temporary key files at {KeyPath}, Error Message: {Msg}", keyPath, ex.Message);
                }
            }
        }
    }
}
