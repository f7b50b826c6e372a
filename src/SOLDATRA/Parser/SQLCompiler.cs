using System;
using System.Linq;
using SOLDATRA.CodeGeneration;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Parser
{
	/// <summary>
	/// Compiles against the catalog of the last schema text parsed (an empty catalog before any):
	/// each batch is parsed into an ad-hoc procedure, which the virtual machine code generator
	/// turns into code, the parameter values loaded first.
	/// </summary>
	internal class SQLCompiler : ISQLCompiler
	{
		private readonly ISQLParserEngineCallback _engine;

		public ICatalog Catalog { get; private set; } = new Catalog();

		public event SQLParserVariableEventHandler EnvironmentVariableRequested;

		public SQLCompiler(ISQLParserEngineCallback engine)
		{
			_engine = engine;
		}

		public void ParseSchema(string sql)
		{
			var core = CreateCore(new Catalog());
			Catalog = core.ParseCatalog(new Tokenizer(sql ?? string.Empty, "(schema)"));
		}

		public IDataEngineCodelet GenerateDynamicCode(SQLCompilerParameters p)
		{
			if (p == null) throw new ArgumentNullException(nameof(p));
			var options = p.Options ?? SQLParserOptions.None;
			var core = CreateCore(Catalog);
			core.SetParameters(p.Parameters);
			var syntax = core.Parse(new Tokenizer(p.SQLText ?? string.Empty, p.SourceFileURI));

			var parameters = (p.Parameters ?? Enumerable.Empty<IParameterInfo>()).Cast<object>().ToArray();
			var result = new VirtualMachineCodeGenerator().Generate(syntax, parameters);
			result.SQLText = p.SQLText;
			if (options.WantObject) result.SyntaxObject = syntax;
			if (options.EnableQueryPlan && result.Listing != null) result.QueryPlan = System.Text.Encoding.UTF8.GetBytes(result.Listing);
			return result;
		}

		private SQLParserCore CreateCore(ICatalog catalog)
		{
			var core = new SQLParserCore(catalog, _engine);
			core.EnvironmentVariableRequested += (sender, e) => EnvironmentVariableRequested?.Invoke(this, e);
			return core;
		}
	}
}
