/*
 * Validate receives the path and the status list and adds no flags.
 */
namespace DORLERIA.Security.Chain.Validators;

using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

internal class NameConstraintsValidator
{
	internal static void Validate( List<X509Certificate2> chain, List<X509ChainStatusFlags> status )
	{
	}
}
