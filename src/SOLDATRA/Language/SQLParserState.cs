/*
 * Base for parser states; ToString gives the concrete type name for stack traces.
 */
namespace SOLDATRA.Language
{
	internal abstract class SQLParserState
	{
		public override string ToString() => GetType().Name;
	}
}
