/*
 * Builds every candidate path from a leaf certificate through the certificate store. Each path
 * then goes through the structural validators, a trusted-root check and, unless the policy says
 * NoCheck, the revocation checker. ChainResult then picks the best path. When no path reaches a
 * self-signed certificate, the result carries only PartialChain.
 */
namespace DORLERIA.Security.Chain;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Chain.Validators;

public class ChainBuilder
{
	private readonly DORLERIA.Security.Abstract.ICertificateStore _store;
	private readonly PathBuilder _pathBuilder;
	private readonly RevocationChecker _revocationChecker;

	public ChainBuilder(DORLERIA.Security.Abstract.ICertificateStore store)
	{
		_store = store;
		_pathBuilder = new PathBuilder( store );
		_revocationChecker = new RevocationChecker();
	}

	public ChainResult Build( X509Certificate2 leaf, ChainPolicy policy )
	{
		var result = new ChainResult();

		var paths = _pathBuilder.BuildPaths( leaf, policy );

		if( 0 < paths.Count )
		{
			foreach( var path in paths )
			{
				var status = ValidateChain( path, policy );
				result.Candidates.Add( (path, status) );
			}

			// This runs only when there is at least one candidate, because SelectBestChain takes
			// the first item and would throw on an empty list.
			result.SelectBestChain();
		}
		else
		{
			// BestChain and BestStatus stay null here, so ChainResult.IsValid is false.
			result.Status.Add( X509ChainStatusFlags.PartialChain );
		}

		return result;
	}

	/// <summary>
	/// Every check appends its flags to one shared list, and an empty list means the path passed.
	/// Paths from PathBuilder end in a self-signed certificate, so Last() is that candidate root.
	/// </summary>
	private List<X509ChainStatusFlags> ValidateChain(List<X509Certificate2> chain, ChainPolicy policy)
	{
		var status = new List<X509ChainStatusFlags>();

		BasicConstraintsValidator.Validate( chain, status );
		KeyUsageValidator.Validate( chain, status );
		NameConstraintsValidator.Validate( chain, status );
		PolicyValidator.Validate( chain, policy, status );
		SignatureValidator.Validate( chain, status );

		// Chain must terminate in a trusted CA
		if( !_store.IsTrustedRoot( chain.Last() ) )
		{
			status.Add( X509ChainStatusFlags.UntrustedRoot );
		}

		// Revocation
		if( policy.RevocationMode != RevocationMode.NoCheck )
		{
			_revocationChecker.Check( chain, policy, status );
		}

		return status;
	}
}
