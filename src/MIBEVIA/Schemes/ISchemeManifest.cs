/*
 * Read-only description of a scheme: its URI, coin repository URI, service and minter group names,
 * supported units, bailment check and named properties.
 */
namespace MIBEVIA.Schemes
{
    using MIBEVIA.Data;
    using System.Collections.Generic;

    public interface ISchemeManifest
	{
		string SchemeURI { get; }

		string CoinRepositoryURI { get; }

		string CubeNetServiceName { get; }

        string MinterGroupName { get; }

        IEnumerable<string> GetSupportedUnits();

        bool IsBailmentAccount(byte[] accountidentifier);

        string ReadProperty(string propname);
	}
}
