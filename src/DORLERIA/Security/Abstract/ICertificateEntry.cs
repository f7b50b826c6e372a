namespace DORLERIA.Security.Abstract
{
	using System;
	using System.Security.Cryptography.X509Certificates;
	using global::Security.Context;

	/// <summary>
	/// A certificate known to the validator, by its hash: its chain, and the credential opened on it.
	/// </summary>
	public interface ICertificateEntry
	{
		X509Certificate2[] Chain { get; }

		ISecurityContext Credential { get; }

		/// <summary>
		/// The credential of this certificate; <paramref name="factory"/> makes it when there is none yet.
		/// </summary>
		ISecurityContext AssociateCredential( Func<X509Certificate2[], ISecurityContext> factory );
	}
}
