using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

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
