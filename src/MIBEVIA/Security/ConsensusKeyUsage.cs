/*
 * The two uses a consensus key can serve: registration or coin backup.
 */
namespace MIBEVIA.Security;

public enum ConsensusKeyUsage
{
	Registration,

	CoinBackup
}
