/*
 * Parses tokenized SQL into a catalog or an ad-hoc query by driving a stack of parser states.
 * ParseTop pushes a start state with its container and then loops over ParseRecurse, which
 * resolves the leading keywords to a syntax type and lets that syntax parse. ProcessResult hands
 * each result to the nearest container on the stack. At end of input, Unwind folds the remaining
 * entries into the containers beneath them and returns the bottom element. The same object is the
 * parser and resolution context that syntaxes call back into, and SetParameters must run before
 * Parse for parameters to reach the query.
 */
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.ParserStates;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Statements.Flow;
using SOLDATRA.Language.Statements.Schemas;
using SOLDATRA.Language.Syntax;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLDATRA.Language
{
	internal class SQLParserCore : ISQLParserContext,
										ISQLResolutionContext,
										ISQLTableResolutionContext,
										ISQLSchemaResolutionContext,
										ISQLProcedureResolutionContext
	{
		/// <summary>
		/// Overall mode; SetState replaces it only when the mode type changes.
		/// </summary>
		private SQLParserGeneralState _gstate = new Initial();
		/// <summary>
		/// Built once, lazily, on first use and shared by every parser instance; Lazy's default
		/// mode builds it only once even across threads.
		/// </summary>
		private static readonly Lazy<SQLSyntaxDictionary> _syntaxmap = new Lazy<SQLSyntaxDictionary>(ValidateSyntaxMap);

		private ICatalog Catalog { get; }
		private Tokenizer _reader;
		/// <summary>
		/// Null until SetParameters receives a non-empty list; Parse adds these parameters to each
		/// new query before parsing.
		/// </summary>
		private List<Parameter> _parameters;
		private Tokenizer Reader => _reader;
		private Stack<SQLParserStackEntry> Stack { get; }
		private SQLSyntaxDictionary SyntaxMap => _syntaxmap.Value;
		private Token CurrentToken => Reader.Current;
		private Token _statementstart;
		public ISQLParserEngineCallback Engine { get; }

		public SQLParserCore(ICatalog catalog,ISQLParserEngineCallback engine = null)
		{
			Catalog = catalog;
			Engine = engine;
			Stack = new Stack<SQLParserStackEntry>();
		}

		protected bool ShowStack => ClassTrace.IsTraceEnabled(typeof(SQLCompilerStackTraceFlag));

		public override string ToString() => GetType().Name;
		private void Trace(string message, params object[] data) { Trace(true, message, data); }
		private void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
				Common.Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
		}

		public string GetStackDebugString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("[SQLParserCore] evaluation stack:");
			sb.AppendLine("(");
			foreach (var entry in Stack)
				sb.AppendLine("  " + entry.State.GetType().Name.PadRight(30) + " " + entry.Element?.ToString());
			sb.Append(")");
			return sb.ToString();
		}

		private static SQLSyntaxDictionary ValidateSyntaxMap()
		{
			SQLSyntaxDictionary map = new SQLSyntaxDictionary();
			return map;
		}

		public void SetParameters(IEnumerable<IParameterInfo> parameters)
		{
			SetState(new AdHocParsing());
			if (parameters == null || !parameters.Any())
				return;
			List<Parameter> sp = new List<Parameter>();
			foreach (var p in parameters.Cast<SQLParameterInfo>())
			{
				if (p.Instruction is LoadInstruction inst)
				{
					string n = p.Name;
					if (!n.StartsWith("@"))
						n = "@" + n;
					IDataType dt = inst.GetDataType();
					Parameter sparam = new Parameter(n,dt);
					sp.Add(sparam);
				}
				else
					throw new ArgumentException($"E4218-15: parameter instruction [{p.Instruction}] was not accepted.");
			}
			_parameters = sp;
		}

		public ICatalog ParseCatalog(Tokenizer reader)
		{
			SetState(new CatalogParsing());
			// The new catalog is both the bottom stack element and the value that comes back;
			// Validate then resolves it against this parser.
			Catalog dst = (Catalog)ParseTop(reader,new CatalogElement(),new Catalog());
			dst.Validate(this);
			return dst;
		}

		public object Parse(Tokenizer reader)
		{
			SetState(new AdHocParsing());
			// Parameters go into the query before parsing so that statements can refer to them.
			AdHocQuery query = new AdHocQuery(this);
			if (_parameters != null)
				foreach (var p in _parameters)
					query.AddParameter(p);
			object r = ParseTop(reader,new ProcedureElement(),query);
			if (r is ISQLResolutionElement element)
				element.Validate(this);
			// Runs last and numbers the schemas, tables and procedures the batch created.
			NumberSchemaObjects(query);
			return r;
		}

		/// <summary>
		/// Numbers what a batch creates as reading the catalog back numbers it: a new schema after
		/// the catalog's last, a table or procedure after the last of its kind in the schema its
		/// name gives (or the catalog's only schema), also after those the batch created before it;
		/// a procedure altered keeps its number. A new schema numbers what it holds itself.
		/// </summary>
		private void NumberSchemaObjects(AdHocQuery query)
		{
			var created = new List<SchemaElement>();
			foreach (var o in query.Statements.OfType<SchemaModificationStatement>().Select(s => s.SchemaObject))
			{
				// A new schema id continues after the highest existing one, starting at 0: ids 0,
				// 1 and 3 give 4.
				if (o is Schema schema && schema.ID < 0)
					schema.AddToCatalog(Catalog,Catalog.Schemas.Select(s => s.ID).DefaultIfEmpty(-1).Max() + 1);
				else if (o is SchemaElement element && element.Schema == null)
				{
					// Any schema element other than a Table is taken to be a Procedure here.
					var name = o is Table table ? table.TableName.SchemaName : ((Procedure)o).ProcedureName.SchemaName;
					// Without a schema name every schema matches, so an unqualified object
					// resolves only in a catalog with exactly one schema.
					var schemas = Catalog.Schemas.Where(s => name == null || s.Name == name).ToList();
					// A catalog without any schema leaves an unqualified object to the library, which
					// keeps it in the schema it makes ("user"); reading the catalog back numbers it.
					if (schemas.Count == 0 && name == null)
						continue;
					if (schemas.Count != 1)
						throw new ObjectNotFoundException($"E4218-21: schema {(name ?? "(none given)").Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} for {element.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found.");
					// Objects of the same type created earlier in this batch in the same schema
					// also count: with tables 0 to 2, two new tables get 3 and 4.
					var ids = (o is Table ? schemas[0].Tables.Select(t => t.ID) : schemas[0].Procedures.Select(p => ((ISchemaElement)p).ID))
						.Concat(created.Where(e => e.Schema == schemas[0] && e.GetType() == o.GetType()).Select(e => e.ID));
					// ALTER PROCEDURE keeps the number of the procedure it replaces.
					var replaced = o is Procedure procedure && procedure.Replace ? schemas[0].Procedures.FirstOrDefault(p => p.Name == procedure.Name) as ISchemaElement : null;
					// A non-negative id already set wins, then the id of a replaced procedure,
					// then the next free one. Because + binds before ??, the fallback is the
					// maximum plus one.
					element.AddToSchema(schemas[0],0 <= element.ID ? element.ID : replaced?.ID ?? ids.DefaultIfEmpty(-1).Max() + 1);
					created.Add(element);
				}
			}
		}

		#region Parser Context

		Token ISQLParserContext.Current => Reader.Current;
		Token ISQLParserContext.StatementStart => _statementstart;

		SourceLocation ISQLParserContext.Location => CurrentToken.Location;
		public IEnumerable<object> StackElements => GetStackElements();

		public bool Match(Type tokentype) => Reader.Match(tokentype);
		public Token Read() => Reader.Read();
		public bool Read(Type tokentype) => Reader.Read(tokentype);
		public void PutBack(Token token) { Reader.PutBack(token); }
		/// <summary>
		/// The text runs from start's position up to, but not including, end's position: positions
		/// 10 and 25 give 15 characters.
		/// </summary>
		string ISQLParserContext.GetText(SourceLocation start,SourceLocation end) { return Reader.Text.Substring(start.StartPosition,end.StartPosition - start.StartPosition); }
		public bool Read<T>() => Reader.Read(typeof(T));

		/// <summary>
		/// Consumes zero or more statement terminators in a row.
		/// </summary>
		public void SkipEndOfStatement()
		{
			while (Read(typeof(EndOfStatement))) ;
		}

		public void Push(SQLParserState state,object element = null)
		{
			SQLParserStackEntry entry = new SQLParserStackEntry(state,element);
			Stack.Push(entry);
			Trace(ShowStack,"M4188-24: +++ " + Stack.Count + " " + entry);
		}

		public void Pop()
		{
			Trace(ShowStack,"M4188-25: --- " + Stack.Count + " " + Stack.Peek());
			Stack.Pop();
		}

		public Bucket ParseExpression() => ExpressionSyntax.Parse(this);
		public Bucket ParseCondition() => ExpressionSyntax.ParseCondition(this);
		/// <summary>
		/// Pushes a frame with no element, so the nested statement is returned to the caller
		/// instead of being added to a container. The finally block keeps Push and Pop balanced
		/// when parsing throws.
		/// </summary>
		public IStatement ParseStatement()
		{
			IStatement stmt;
			try
			{
				Push(new StatementElement());
				stmt = (IStatement)ParseRecurse();
				SkipEndOfStatement();
			}
			finally
			{
				Pop();
			}
			return stmt;
		}
		public IQualifiedName ParseQualifiedName() => QualifiedNameSyntax.ParseQualifiedName(this);
		public ITableAlias ParseTableAlias() => TableReferenceSyntax.ParseTableAlias(this);

		/// <summary>
		/// Takes the current token's text as the name and consumes that token.
		/// </summary>
		public VariableReference ParseVariableReference()
		{
			string n = Reader.Current.Value;
			Reader.Read();
			return ParseVariableReference(n);
		}

		public VariableReference ParseVariableReference(string name)
		{
			// Resolves through the innermost Procedure on the stack; First throws
			// InvalidOperationException when no procedure is open.
			var p = StackElements.OfType<Procedure>().First();
			return new VariableReference(p.GetVariable(name));
		}

		/// <summary>
		/// Handlers set Value on the shared arguments; with no handler, or none that sets it, the
		/// result is null.
		/// </summary>
		public object RequestEnvironmentVariable(string varname)
		{
			SQLParserVariableEventArgs args = new SQLParserVariableEventArgs(varname);
			EnvironmentVariableRequested?.Invoke(this,args);
			return args.Value;
		}

		public event SQLParserVariableEventHandler EnvironmentVariableRequested;
		#endregion

		#region Resolution Context

		public ITableDefinition GetTable(object argument)
		{
			ITableDefinition table;
			// A null catalog fails this type test, so it lands in the branch that reports no
			// current catalog.
			if (Catalog is ISQLResolutionContext context)
				table = context.GetTable(argument);
			else
			{
				if (Catalog == null)
					throw new ParserStatusException(DB_STATUS.E_CATALOG_NO_CURRENT,$"E4225-05: catalog unavailable.");
				throw new NotSupportedException("E4222-03: catalog does not support resolution.");
			}
			return table;
		}

		ISchema ISQLSchemaResolutionContext.GetSchema(string schemaname)
		{
			// Exact case-sensitive match; null when no schema has that name.
			ISchema s = Catalog.Schemas.Where(e => e.Name == schemaname).FirstOrDefault();
			return s;
		}

		public IProcedure GetProcedure(string procname)
		{
			IProcedure proc = Catalog.Procedures.Where(p => p.Name == procname).FirstOrDefault();
			if (proc != null)
				return proc;
			else
				throw new ProcedureNotFoundException(DB_STATUS.E_PROCEDURE_NOT_FOUND,$"E4413-21: procedure {procname.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found.");
		}

		#endregion

		private void SetState(SQLParserGeneralState snew)
		{
			if (_gstate.GetType() != snew.GetType())
				_gstate = snew;
		}

		/// <summary>
		/// Lazy and top-first, so it reflects the stack at the moment of enumeration; null elements
		/// are skipped.
		/// </summary>
		private IEnumerable<object> GetStackElements()
		{
			var emptyremoved = Stack.Select(e => e.Element).Where(e => e != null);
			return emptyremoved;
		}

		/// <summary>
		/// The input must open with StartOfFile, or ReadExpect throws. The finally block clears the
		/// reader and the stack even on error, so the context works only while a parse runs.
		/// </summary>
		private object ParseTop(Tokenizer reader,SQLParserState startstate,object element)
		{
			object r;
			try
			{
				_reader = reader;
				Stack.Clear();
				this.ReadExpect<StartOfFile>();
				if (startstate != null)
					Push(startstate,element);
				while (!(CurrentToken is EndOfFile))
				{
					var atom = ParseRecurse();
					ProcessResult(atom);
				}
				// With a start state pushed, Unwind returns the bottom element that was passed in.
				r = Unwind();
			}
			finally
			{
				// make sure this is always called. 
				_reader = null;
				Stack.Clear();
			}
			return r;
		}

		/// <summary>
		/// Gathers leading keywords and keeps the longest run that the syntax map recognizes,
		/// consuming each matched keyword. When the next token no longer extends a match, that
		/// token is left unread, and the last matched syntax is created and parses from there.
		/// Returns null at end of input.
		/// </summary>
		private object ParseRecurse()
		{
			List<Token> tokens = new List<Token>();

			// end of file ?
			if (CurrentToken is EndOfFile)
				return null;

			_statementstart = CurrentToken;

			// keywords upto the next non-keyword

			Type syntaxtype = null;
			Type syntaxtype_lastmatch = null;
			for (;;)
			{
				// konstruieren der Schlüsselwortliste

				bool iskeyword = false;
				if (CurrentToken is Keyword)
				{
					tokens.Add(CurrentToken);
					iskeyword = true;
				}
				if (tokens.Any())
				{
					// versuchen den Syntax auzulösen aufgrund der Schlüsselworte
					bool found = false;
					if (iskeyword)
					{
						if (SyntaxMap.TryGetSyntax(tokens.Select(t => t.Value),out syntaxtype))
						{
							syntaxtype_lastmatch = syntaxtype;
							syntaxtype = null;
							Read();                             // bufferung des matchenden Syntax
							found = true;
						}
					}
					// wenn kein weiterer Syntax gefunden wird dann auf diesem Parsen
					if (!found)
					{
						if (null != syntaxtype_lastmatch)
						{
							ISQLSyntax syntax = (ISQLSyntax)Activator.CreateInstance(syntaxtype_lastmatch);
							syntaxtype_lastmatch = null;
							// A syntax implementing ISQLSyntaxUnwind first pops the stack entries
							// its condition accepts, folding them into their containers.
							UnwindBefore(syntax);
							object result = syntax.Parse(this);
							SkipEndOfStatement();
							return result;
						}
						else
						{
							// A keyword run with no match yet is consumed, and the search
							// continues with the next token; a non-keyword ends the search with an
							// error that lists the keywords.
							if (iskeyword)
								Read();
							else
								// Suche nach Syntax hängt bei Keywords und scheitert vollständig
								if (tokens.Count > 0)
								throw new ParserSyntaxErrorException(Reader.SourceLocation,$"E4403-10: unable to derive command from arguments {tokens.Select(t => t.Value).ToSeparatorList(" ").Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
							else
								throw new ParserUnexpectedTokenErrorException(this);
						}
					}
				}
				else
				{
					// With no keywords gathered, only an identifier followed by a colon is valid,
					// and it is read as a label.
					if (CurrentToken is Identifier idf)
					{
						Read();
						if (!this.Match<Colon>())
							throw new ParserSyntaxErrorException(Reader.SourceLocation,$"E4404-09: SQL expected ':' after supposed label {idf.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
						Read();
						return new LabelStatement(idf);
					}
					throw new ParserSyntaxErrorException(Reader.SourceLocation,$"E2124-02: SQL unexpected token {CurrentToken.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
				}
			}
		}

		private void ProcessResult(object argument)
		{
			// The result goes to the topmost element implementing ISQLContainer; First throws when
			// there is none, and null results are ignored.
			if (argument != null)
				Stack.Select(e => e.Element).OfType<ISQLContainer>().First().AddObject(argument);
		}

		private void UnwindBefore(ISQLSyntax syntax)
		{
			if (syntax is ISQLSyntaxUnwind unwind)
				Unwind(unwind.GetUnwindCondition());
		}

		/// <summary>
		/// Pops while check accepts the top element, or everything when check is null, and adds
		/// each popped non-null element to the container beneath it. The bottom element has no
		/// container and is returned; when check stops the loop, the element left on top is
		/// returned instead.
		/// </summary>
		private object Unwind(Func<object,bool> check = null)
		{
			object element = null;
			while (Stack.Any())
			{
				SQLParserStackEntry top = Stack.Peek();
				element = top.Element;
				if (check == null || check(element))
				{
					Stack.Pop();
					if (Stack.Any())
						if (element != null)
							ProcessResult(element);
				}
				else
					break;
			}
			return element;
		}
	}
}
