/*
 * Fetches the possible issuers of a certificate from the AIA locations listed in that certificate.
 * Each location is downloaded in turn over HTTP. A result is kept only if its subject name equals
 * the certificate's issuer name. A download or parse failure at one location is logged as a
 * warning, and the loop goes on to the next location. Accepted certificates are collected in an
 * OrderedSet that uses CertificateComparer.
 */
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DORLERIA.Security.Chain;

internal class AiaFetcher
{
	protected void Trace( bool condition, LogSeverity severity, string message, params object[] data )
	{
		if( condition )
		{
			Log.Create( severity )
				.WithHeader( "[{0,-30}] {1}", this, message )
				.WithData( data )
				.Submit();
		}
	}

	protected void Warning( string message, params object[] data )
	{
		Trace( true, LogSeverity.warning, message, data );
	}

	public IEnumerable<X509Certificate2> FetchIssuers( X509Certificate2 cert, ChainPolicy policy )
	{
		var encountered = new OrderedSet<X509Certificate2>( new CertificateComparer() );

		// Download AIA certificates
		List<string> aiaLocations = cert.GetAIALocations().ToList();
		// With no AIA locations, an empty collection is returned.
		if( aiaLocations.Any() )
		{
			foreach( string location in aiaLocations )
			{
				try
				{
					// Result blocks until the download ends. A failure inside the task surfaces
					// wrapped in an AggregateException and is handled by the catch below.
					X509Certificate2? downloaded = DownloadIssuerCertificate( location ).Result;
					if( downloaded != null )
					{
						// Only a certificate whose subject matches the child's issuer name can be
						// its issuer, so any other download is dropped with a warning.
						bool match = DistinguishedNameComparer.AreEqual( cert.IssuerName, downloaded.SubjectName );
						if( match )
						{
							Trace( true, LogSeverity.debug, $"M5071-11: AIA retrieved certificate {downloaded.Subject.Quote()} from {location.Quote()}.", new
							{
								Hash = downloaded.GetCertHashString(),
								Thumbprint = downloaded.Issuer.Quote()
							}.ToDebugString() );
							encountered.Add( downloaded );
						}
						else
						{
							Warning( $"W5071-07: AIA certificate returned from {location.Quote()} did not match issuer-name." );
						}
					}
				}
				catch( Exception ex )
				{
					Warning( $"W5071-10: certificate download from {location.Quote()} failed:", location, ex );
				}
			}
		}

		return encountered;
	}

	/// <summary>
	/// EnsureSuccessStatusCode throws on a non-success HTTP status. The response body is then
	/// parsed as a certificate, and bytes that cannot be parsed throw. A new HttpClient is created
	/// and disposed for each call.
	/// </summary>
	public async Task<X509Certificate2?> DownloadIssuerCertificate( string location )
	{
		using( var client = new System.Net.Http.HttpClient() )
		{
			var response = await client.GetAsync( location );
			response.EnsureSuccessStatusCode();

			var content = await response.Content.ReadAsByteArrayAsync();
			return new X509Certificate2( content );
		}
	}
}
