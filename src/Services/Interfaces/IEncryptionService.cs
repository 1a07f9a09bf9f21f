/*
 * Combines string encryption and decryption, SSH key pair generation, and the ASP.NET Core Data
 * Protection XML encryptor and decryptor roles in one service.
 */
using Microsoft.AspNetCore.DataProtection.XmlEncryption;

namespace BrameRix.Services.Interfaces;

public interface IEncryptionService : IXmlEncryptor, IXmlDecryptor
{
    string Encrypt(string plainText);
    string Decrypt(string cipherText);
    Task<SshKeyPair> GenerateSshKeyPairBasedOnAppConfigurationsAsync();
    Task<SshKeyPair> GenerateSshKeyPairAsync(SshKeyType keyType, int keySize, string comment);
}
