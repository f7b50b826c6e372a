/*
 * Account validation context that adds amounts with an integer factor and checks whether vouchers
 * are covered.
 */
namespace MIBEVIA.Services;

using System.Collections;
using System.Collections.Generic;
using MIBEVIA.Data;

public interface IAccountValidationContext
{
	bool AllowBailment { get; }

	void Add(Amount amount, int factor);

	bool AreFundsAvailable(IEnumerable<Amount> vouchers);
}
