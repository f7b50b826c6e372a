using System.Collections.Generic;

namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// An ECIC (implicit) certificate with its chain, from the root to this certificate.
	/// </summary>
	public interface IECICertificate : ICertificate
	{
		string KeyID { get; }

		int ChainLength { get; }

		IList<IECICertificate> Chain { get; }

		IEnumerable<object> Constraints { get; }

		/// <summary>
		/// The keys of the chain, in the order of Chain.
		/// </summary>
		Key[] GetChainKeys();
	}
}
