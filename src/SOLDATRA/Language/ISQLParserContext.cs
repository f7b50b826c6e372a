namespace SOLDATRA.Language
{
	/// <summary>
	/// Parser contract: ISQLParserContext.
	/// </summary>
	internal interface ISQLParserContext
	{
		Tokens.Token Current { get; }
		Tokens.Token StatementStart { get; }
		Parser.SourceLocation Location { get; }
		System.Collections.Generic.IEnumerable<object> StackElements { get; }
		Parser.ISQLParserEngineCallback Engine { get; }

		bool Match(System.Type tokentype);
		Tokens.Token Read();
		bool Read(System.Type tokentype);
		bool Read<T>();
		void PutBack(Tokens.Token token);
		string GetText(Parser.SourceLocation start, Parser.SourceLocation end);
		void SkipEndOfStatement();
		void Push(SQLParserState state, object element = null);
		void Pop();

		Bucket ParseExpression();
		Bucket ParseCondition();
		LogicalSchema.IStatement ParseStatement();
		LogicalSchema.IQualifiedName ParseQualifiedName();
		LogicalSchema.ITableAlias ParseTableAlias();
		Procedures.VariableReference ParseVariableReference();
		Procedures.VariableReference ParseVariableReference(string name);
		object RequestEnvironmentVariable(string varname);
		event SQLParserVariableEventHandler EnvironmentVariableRequested;
	}
}
