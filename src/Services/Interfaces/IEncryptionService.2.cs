using BrameRix.Models;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;

namespace BrameRix.Services.Interfaces;

public interface IEncryptionService : IXmlEncryptor, IXmlDecryptor
{
	string Encrypt(string plainText);

	string Decrypt(string cipherText);


	Task<SshKeyPair> GenerateSshKeyPairBasedOnAppConfigurationsAsync();

	/// <summary>
	///     Generates an SSH key pair.
	/// </summary>
	/// <param name="keyType">Key type to use</param>
	/// <param name="keySize">Size in bits</param>
	/// <param name="comment">Key comment</param>
	Task<SshKeyPair> GenerateSshKeyPairAsync(
		SshKeyType keyType,
		int keySize,
		string? comment);
}
