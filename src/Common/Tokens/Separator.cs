/*
 * Abstract separator token; each subclass chooses which composite CombineTokens builds.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
	public abstract class Separator : Atomic
	{
		public abstract Composite CombineTokens( IEnumerable<Token> tokens );
	}
}
