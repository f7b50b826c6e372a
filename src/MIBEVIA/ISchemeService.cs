/*
 * Contract bundling a scheme's consensus system, manifest and manager with asynchronous selection
 * of one minter and several validators, and credential lookup.
 */
namespace MIBEVIA;

using System.Threading.Tasks;

using MIBEVIA.Data.Abstract;
using MIBEVIA.Network;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

public interface ISchemeService
{
	IConsensusSystem Consensus { get; }

	ISchemeManifest Manifest { get; }

	ISchemeManager Scheme { get; }

	Task<IMinterService> SelectMinter();

	Task<IValidatorService[]> SelectValidators();

	Task<ICredential> CredentialLookup(CredentialData argument);

	string ToDebugString();
}
