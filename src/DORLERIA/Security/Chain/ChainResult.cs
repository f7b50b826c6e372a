/*
 * Holds every candidate path with its own status list, the path chosen as best, and Status for
 * flags raised when no candidate exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Chain;

public class ChainResult
{
	public List<(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)> Candidates { get; }
	public List<X509Certificate2> BestChain { get; private set; }
	public List<X509ChainStatusFlags> BestStatus { get; private set; }


	/// <summary>
	/// BestStatus is null until SelectBestChain runs, and null compared with 0 is false, so a
	/// result with no selected chain is never valid.
	/// </summary>
	public bool IsValid => 0 == BestStatus?.Count;

	public List<X509ChainStatusFlags> Status { get; }

	public ChainResult()
	{
		Status = new List<X509ChainStatusFlags>();
		Candidates = new List<(List<X509Certificate2> chain, List<X509ChainStatusFlags> status)>();
	}

	/// <summary>
	/// OrderBy puts false before true, so paths with a trusted root come first. For example, a
	/// trusted three-certificate path with one flag beats an untrusted two-certificate path with no
	/// flags.
	/// </summary>
	public void SelectBestChain()
	{
		// Choose the best candidate: trusted root first, then shortest, then fewest errors
		var best = Candidates
			.OrderBy(c => c.status.Any(s => s == X509ChainStatusFlags.UntrustedRoot ))
			.ThenBy(c => c.chain.Count)
			.ThenBy(c => c.status.Count)
			.First();

		(BestChain, BestStatus) = best;
	}
}
