/*
 * Carries parser options and the compiled result. A result can be filled property by property or
 * from a procedure, whose byte code, parameters, SQL text and plan listing it copies. The
 * procedure constructor leaves QueryPlan unset.
 */
namespace SOLDATRA.Parser
{
    using Common;
    using SOLDATRA.Language;
    using SOLDATRA.Parser.Generate;

    public class SQLParserOptions
    {
        public static readonly SQLParserOptions None = new SQLParserOptions();
        public bool EnableQueryPlan;
        public bool WantObject;
        public string SourceFileURI;
    }
    internal class SQLParserResult : SOLDATRA.Interfaces.IDataEngineCodelet
	{
		public byte[] CommandCode { get; set; }
		public byte[] QueryPlan { get; set; }
		public string SQLText { get; set; }
		public object SyntaxObject { get; set; }
		public string Listing { get; set; }
		public System.Collections.Generic.IEnumerable<SOLDATRA.LogicalSchema.IParameter> Parameters { get; set; }

		public SQLParserResult()
		{
		}

		public SQLParserResult(SOLDATRA.LogicalSchema.IProcedure procedure)
		{
			SyntaxObject = procedure;
			CommandCode = procedure.GetByteCode();
			Parameters = procedure.Parameters;
			SQLText = procedure.SQLText;
			
            // The procedure's query plan goes into the Listing text, not into the QueryPlan byte
            // array.
            Listing = procedure.GetQueryPlan();
        }
	}
}
