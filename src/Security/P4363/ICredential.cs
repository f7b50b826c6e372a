/*
 * Credential that exports and imports database encryption keys as bytes, carrying a key
 * identifier, user name and parameters naming its password, file and security directory.
 */
namespace Security.P4363;

using Security.Interfaces.Passwords;

public interface ICredential
{
    string KeyIdentifier { get; }

    string UserName { get; }

    ICredentialParameters Parameters { get; }

    byte[] ExportEncryptionKey(IDatabaseKeyHandle argument);

    IDatabaseKeyHandle ImportEncryptionKey(byte[] argument);
}

public interface ICredentialParameters
{
	string Name { get; }

	IPasswordHandle Password { get; }

	string FileName { get; }

	string SecurityDirectory { get; }
}
