/*
 * Contract for managing the scheme named by SchemeURI: it exposes held credentials, loads the
 * manifest, finds credentials by key identifier, registers a credential as a service kind, checks
 * bailment accounts and lists endpoints.
 */
namespace MIBEVIA;

using System.Collections.Generic;
using System.Threading.Tasks;

using MIBEVIA.Data;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Network;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

public interface ISchemeManager
{
	IEnumerable<ICredential> Credentials { get; }

	string SchemeURI { get; }

	Task<ISchemeManifest> GetManifest();

	Task<ICredential> LookupCredential(byte[] keyid);

   	Task<ServiceRegistrationResponse> RegisterService(ICredential credential, ServiceKind kind);

    Task<bool> IsBailmentAccount(byte[] accountidentifier);

    Task<string[]> GetEndpoints();
}
