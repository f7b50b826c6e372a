/*
 * Checks each certificate's signature against the next certificate in the path, its issuer. A pair
 * that fails or throws adds one NotSignatureValid flag, so several bad pairs add duplicate flags.
 * The last certificate is not checked against itself.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public static class SignatureValidator
{
	public static void Validate(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)
	{
		for( int i = 0; i < chain.Count - 1; i++ )
		{
			X509Certificate2 cert = chain[ i ];
			X509Certificate2 parent = chain[ i + 1 ];
			try
			{
				if( !X509SignatureValidator.CheckSignature( cert, parent ) )
				{
					status.Add( X509ChainStatusFlags.NotSignatureValid );
				}
			}
			catch
			{
				status.Add( X509ChainStatusFlags.NotSignatureValid );
			}
		}
	}
}
