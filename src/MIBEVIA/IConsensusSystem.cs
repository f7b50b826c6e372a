/*
 * Contract for a consensus store: Attach records an attachment under a consensus key, with an
 * optional timestamp and reader, and the query methods read back registrations, account state,
 * coins and service membership.
 */
namespace MIBEVIA;

using System;
using System.Threading.Tasks;

using Common;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Security;
using MIBEVIA.Data.Consensus;

public interface IConsensusSystem
{
	Task Attach(
		byte[] consensuskey, ConsensusAttachment attachment,
		DateTime timestamp = default, string reader = null);

    Task<AccountRegistration> QueryAccountRegistration(byte[] consensuskey);

    Task<AccountState> QueryAccountState(byte[] consensuskey);

    Task<CoinAttachment> QueryCoin(byte[] coinanchor);

	Task<ServiceMembership> QueryServiceMembership(byte[] anchor = null); 
}
