/*
 * Database key handle that creates encryptors and decryptors for a given IV.
 */
namespace Security.P4363;

using System.Security.Cryptography;

public interface IDatabaseKeyHandle 
{
	string Checksum { get; }

	ICryptoTransform CreateEncryptor(byte[] iv);

	ICryptoTransform CreateDecryptor(byte[] iv);
}
