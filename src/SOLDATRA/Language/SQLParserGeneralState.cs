/*
 * Base type for the parser's overall mode, kept apart from stack states.
 */
namespace SOLDATRA.Language
{
	internal abstract class SQLParserGeneralState : SQLParserState
	{
	}
}
