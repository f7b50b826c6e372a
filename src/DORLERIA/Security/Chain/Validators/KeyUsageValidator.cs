/*
 * Flags NotValidForUsage for each issuer, from index 1 upward, whose key-usage extension lacks
 * KeyCertSign. An issuer with no key-usage extension passes, and the leaf is never checked.
 */
namespace DORLERIA.Security.Chain.Validators
{
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	public static class KeyUsageValidator
	{
		// OID for KeyUsage Extension
		private const string KeyUsageOid = "2.5.29.15";

		public static void Validate( List<X509Certificate2> chain, List<X509ChainStatusFlags> status )
		{
			for( int i = 1; i < chain.Count; i++ )
			{
				X509Extension? ext = chain[ i ].Extensions[ KeyUsageOid ];
				if( ext == null )
					continue;

				var usage = ext as X509KeyUsageExtension ?? new X509KeyUsageExtension( ext, ext.Critical );
				if( ( usage.KeyUsages & X509KeyUsageFlags.KeyCertSign ) == 0 )
				{
					status.Add( X509ChainStatusFlags.NotValidForUsage );
				}
			}
		}
	}
}
