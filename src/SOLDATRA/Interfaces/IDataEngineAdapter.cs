using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Parser;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// An engine as its clients use it: it runs commands and compiles SQL and procedures into code.
	/// </summary>
	public interface IDataEngineAdapter : IEngine, IDisposable
	{
		IDataEngineCodelet GenerateDynamicCode(IEnumerable<IParameterInfo> parameters, string sql, SQLParserOptions options);
		IDataEngineCodelet GetProcedureCodelet(string name);
		void SetOption(string name, string value);
		void SetTraceOption(string name, int value);
		bool UnMountOnClose { get; set; }
	}
}
