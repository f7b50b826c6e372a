/*
 * One parser stack frame: a state plus an optional element; frames with a null element are skipped
 * as containers and results.
 */
namespace SOLDATRA.Language
{
	internal class SQLParserStackEntry
	{
		public SQLParserState State { get; private set; }
		public object Element { get; private set; }

		public SQLParserStackEntry(SQLParserState state,object element = null)
		{
			State = state;
			Element = element;
		}

		public override string ToString()
		{
			return this.GetType().Name + "(" + State?.ToString() + ", " + Element?.ToString() + ")";
		}
	}
}
