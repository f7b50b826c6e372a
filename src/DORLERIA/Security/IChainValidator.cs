namespace DORLERIA.Security
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Builds and checks the chain of a certificate; <see cref="CertificateChain"/> is null when it is not valid.
	/// </summary>
	public interface IChainValidator
	{
		ChainOptions Options { get; set; }

		bool IsValid { get; }

		X509Certificate2[] CertificateChain { get; }

		IEnumerable<X509ChainStatusFlags> Status { get; }

		bool Build();
	}
}
