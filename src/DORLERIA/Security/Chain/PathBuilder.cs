/*
 * Finds every path from a leaf certificate to a self-signed certificate by breadth-first search
 * over the issuers the store returns. Each extension copies the current path into a new list, so
 * branches never share a list. Paths come out shortest first.
 */
using DORLERIA.Security.Abstract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Security.Chain;

using System.Security.Cryptography.X509Certificates;

public class PathBuilder
{
	private readonly ICertificateStore _store;

	public PathBuilder( ICertificateStore store )
	{
		_store = store;
	}

	/// <summary>
	/// Returns all possible chains (paths) from leaf to self-signed roots.
	/// </summary>
	public List<List<X509Certificate2>> BuildPaths(X509Certificate2 leaf, ChainPolicy policy)
	{
		var results = new List<List<X509Certificate2>>();
		var queue = new Queue<List<X509Certificate2>>();
		queue.Enqueue( new List<X509Certificate2> { leaf } );

		while( 0 < queue.Count )
		{
			List<X509Certificate2> currentChain = queue.Dequeue();
			X509Certificate2 cert = currentChain.Last();

			// stop at self-signed
			if( IsSelfSigned( cert ) )
			{
				results.Add( currentChain );
				continue;
			}

			// find issuer candidates
			List<X509Certificate2> issuers = _store.FindIssuers( cert ).ToList();
			foreach( var issuer in issuers )
			{
				// Skipping an issuer already in the path makes cycles, such as two cross-certified
				// CAs, end instead of looping forever.
				if( currentChain.Contains( issuer ))
					continue; // avoid loops

				var newChain = new List<X509Certificate2>( currentChain ) { issuer };
				queue.Enqueue( newChain );
			}
		}

		return results;
	}

	/// <summary>
	/// A certificate counts as self-signed when its subject string equals its issuer string; its
	/// signature is not checked here.
	/// </summary>
	private bool IsSelfSigned( X509Certificate2 cert ) => cert.Subject == cert.Issuer;
}
