/*
 * Holds the settings for building and validating a chain. By default revocation is checked online,
 * URL retrieval times out after 5 seconds, and there are no custom trust anchors or application
 * policies.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class ChainPolicy
{
	public RevocationMode RevocationMode {
			get; set;
	} = RevocationMode.Online;
	public TimeSpan UrlRetrievalTimeout { get; set; } = TimeSpan.FromSeconds( 5 );

	public List<X509Certificate2> CustomTrustAnchors { get; } = new List<X509Certificate2>();

	public List<Oid> ApplicationPolicies { get; } = new List<Oid>();

	/// <summary>
	/// This is set when the policy object is created, not when validation runs.
	/// </summary>
	public DateTime ValidationTime { get; set; } = DateTime.UtcNow;
}
