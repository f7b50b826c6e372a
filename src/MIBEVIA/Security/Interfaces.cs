/*
 * Credential contracts with a key identifier, display name, validity window and service kind, plus
 * an X.509 variant adding the certificate and its raw bytes.
 */
namespace MIBEVIA.Security;

using System;
using System.Security.Cryptography.X509Certificates;

using MIBEVIA.Data;
using MIBEVIA.Data.Network;

public interface ICredential
{
	byte[] KeyIdentifier { get; }

	string DisplayName { get; }

	DateTime NotBefore { get; }

	DateTime NotAfter { get; }

	ServiceKind ServiceKind { get; }
}

public interface ICredentialX509 : ICredential
{ 
	X509Certificate2 Certificate { get; }

	byte[] RawData { get; }
}
