/*
 * Disposable account validator that takes a starting balance with signatures, accepts block arrays
 * returning bytes, and reports final balance, timestamp and fund availability.
 */
namespace MIBEVIA.Services;

using System;
using System.Collections.Generic;

using MIBEVIA.Data;

public interface IAccountValidationService : IDisposable
{
	bool AllowBailment { get; }

	IEnumerable<Amount> FinalBalance { get; }

	DateTime Timestamp { get; }

	void SetInitialBalance(
		IEnumerable<Amount> balance, IEnumerable<Signature> signatures);

	byte[] AcceptBlocks(Block[] blocks);

	bool AreFundsAvailable(IEnumerable<Amount> vouchers);
}
