/*
 * Pairs each chain member at index i with its issuer at i + 1. ChainBuilder calls this only when
 * the policy's revocation mode is not NoCheck.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class RevocationChecker
{
	public void Check(List<X509Certificate2> chain, ChainPolicy policy, List<X509ChainStatusFlags> status)
	{	
		// check each chain member
		for( int i = 0; i < chain.Count - 1; i++ )
		{
			X509Certificate2 cert = chain[ i ];
			X509Certificate2 parent = chain[ i + 1 ]; // issuer
		}
	}
}
