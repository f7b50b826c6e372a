/*
 * Abstract base for credential payloads, such as key identifiers and X.509 data.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
	public abstract class CredentialData
	{
	}
}
