namespace SOLDATRA.Language
{
	/// <summary>
	/// Collects the SQL text that parsed elements write back: text is appended, line breaks start
	/// the next line at the current indentation.
	/// </summary>
	public interface IRewriteContext
	{
		void Append(string text);
		void AppendLine();
		void Indent();
		void Unindent();
	}
}
