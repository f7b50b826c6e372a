namespace SOLDATRA.Parser
{
	/// <summary>
	/// Where a token starts in the SQL text: the file it came from, the character position, and
	/// the line and column.
	/// </summary>
	public class SourceLocation
	{
		public string FileName { get; }
		public int StartPosition { get; }
		public int LineNumber { get; }
		public int ColumnNumber { get; }

		public SourceLocation(string filename, int startposition, int linenumber, int columnnumber)
		{
			FileName = filename;
			StartPosition = startposition;
			LineNumber = linenumber;
			ColumnNumber = columnnumber;
		}

		/// <summary>
		/// Example: "query.sql(3,14)", or "(3,14)" without a file name.
		/// </summary>
		public override string ToString()
		{
			return $"{FileName}({LineNumber},{ColumnNumber})";
		}
	}
}
