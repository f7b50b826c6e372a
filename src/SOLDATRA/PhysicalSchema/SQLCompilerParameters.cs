using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Parser;

namespace SOLDATRA.PhysicalSchema
{
	/// <summary>
	/// One request to compile SQL text into code: the text, its parameters with their values, the
	/// options, and the file the text came from (for error locations).
	/// </summary>
	public class SQLCompilerParameters
	{
		public string SQLText { get; set; }
		public SQLParserOptions Options { get; set; }
		public IEnumerable<IParameterInfo> Parameters { get; set; }
		public string SourceFileURI { get; set; }
	}
}
