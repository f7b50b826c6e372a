/*
 * Database protection contract: creates or loads key handles, wraps a handle into a cryptogram
 * under a key identifier and opens it again, protects and unprotects data with a handle, makes
 * random bytes and keeps credentials.
 */
namespace Security.P4363;

using System.Collections.Generic;

public interface IDatabaseProtectionService
{
	IEnumerable<ICredential> Credentials { get; }

	IDatabaseKeyHandle CreateKey();

	IDatabaseKeyHandle LoadKey(byte[] keymaterial);

	IDatabaseKeyHandle OpenKeyCryptogram(string keyid, byte[] cryptogram);

	byte[] GenerateKeyCryptogram(IDatabaseKeyHandle handle, string keyid);

	byte[] CreateRandom(int length);

	byte[] Protect(IDatabaseKeyHandle handle, byte[] plaintext);

	byte[] UnProtect(IDatabaseKeyHandle handle, byte[] ciphertext);

	void AddCredential(ICredential argument);

	void RemoveCredential(ICredential argument);

	ICredential LookupCredential(string keyid);
}
