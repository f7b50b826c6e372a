/*
 * Checks that every issuer in the path, from index 1 up with the leaf skipped, has basic
 * constraints marking it as a CA and that its path-length limit allows the issuers below it.
 */
namespace DORLERIA.Security.Chain.Validators;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

internal static class BasicConstraintsValidator
{
	// OID for BasicConstraints Extension
	private const string BasicConstraintsOid = "2.5.29.19";

	public static void Validate( List<X509Certificate2> chain, List<X509ChainStatusFlags> status )
	{
		for( int i = 1; i < chain.Count; i++ )
		{
			X509Certificate2 cert = chain[ i ];
			X509Extension? bc = cert.Extensions[ BasicConstraintsOid ];

			if( bc == null )
			{
				// version 1 roots carry no extensions
				if( i == chain.Count - 1 && cert.Version < 3 )
					continue;

				status.Add( X509ChainStatusFlags.InvalidBasicConstraints );
				continue;
			}

			// A generic extension object is reparsed into the typed form, so the CA and
			// path-length fields can be read.
			var constraints = bc as X509BasicConstraintsExtension ?? new X509BasicConstraintsExtension( bc, bc.Critical );

			if( !constraints.CertificateAuthority )
			{
				status.Add( X509ChainStatusFlags.InvalidBasicConstraints );
				continue;
			}

			// number of intermediate certificates below this issuer
			if( constraints.HasPathLengthConstraint && constraints.PathLengthConstraint < i - 1 )
			{
				status.Add( X509ChainStatusFlags.InvalidBasicConstraints );
			}
		}
	}
}
