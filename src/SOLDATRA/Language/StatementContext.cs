/*
 * Compiles one procedure's statements into VM instructions and a byte script. Transform lets each
 * statement allocate variables while the state is still Initial. BeginProcedure then switches to
 * Body and emits the entry and parameter handling, and each statement bucket is routed through
 * Emit. EndProcedure switches to Trailer, maps cursor slots and builds the script from parameter
 * instructions, preamble and body. Every body instruction passes through AppendInstruction, which
 * attaches the labels and comments gathered since the previous instruction. A stack of statement
 * entries tracks the statement being emitted while balance, cursor slots and record set headers
 * are updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common;

using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Procedures;
using SOLDATRA.LogicalSchema;
using SOLDATRA.LogicalSchema.Operators;
using SOLDATRA.Op;
using SOLDATRA.Op.Abstract;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Op.Flow;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Locking;
using SOLDATRA.Op.Procedures;
using SOLDATRA.Op.Record;
using SOLDATRA.Op.Spooler;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;
using SOLDATRA.Parser;

namespace SOLDATRA.Language
{
	internal class StatementContext
	{
		/// <summary>
		/// Body instructions in emission order; each one's Index equals its position here, the same
		/// value SetLabel stores as a label's Location.
		/// </summary>
		private readonly List<Instruction> _inslist;
		/// <summary>
		/// Labels by tag, so asking again for an existing tag returns the same Label object.
		/// </summary>
		private Dictionary<string, Label> _labels = new Dictionary<string, Label>();
		/// <summary>
		/// Slots freed by released cursors, handed out again oldest first before any new slot is
		/// created.
		/// </summary>
		private Queue<int> _unusedslots = new Queue<int>();
		/// <summary>
		/// Labels set since the last appended body instruction; they are attached to the next one
		/// and then cleared.
		/// </summary>
		private List<Label> _pendinglabels = new List<Label>();
		private List<string> _pendingcomments = new List<string>();
		/// <summary>
		/// Instructions appended while the state is still Initial; they are placed ahead of the
		/// preamble in the script.
		/// </summary>
		private readonly List<Instruction> _paramlist;

		protected enum ContextState { Initial = 0, Body = 1, Trailer = 2 }
		
		/// <summary>
		/// Stack enumerates from the top, so the first ancestor is the innermost statement being
		/// emitted.
		/// </summary>
		public IEnumerable<IStatement> Ancestors => Stack.Select(e => e.Statement);
		protected IBucketMap BucketMap { get; private set; }
		/// <summary>
		/// Running sum of every emitted instruction's Balance, reset to zero right after the
		/// procedure entry instruction.
		/// </summary>
		public int Balance { get; private set; }
		public ProcedureBegin Begin { get; private set; }
		/// <summary>
		/// Null outside any statement, for example while the entry and parameter code is emitted.
		/// </summary>
		private StatementEntry Current => 0 < Stack.Count ? Stack.Peek() : null;
		public IInstructionEncoder Encoder { get; set; }
		public ProcedureEnter Enter { get; private set; }
		public IEnumerable<Instruction> Instructions => _inslist;
		protected IProcedure Procedure { get; }
		public Label ReturnLabel { get; private set; }
		public IVariable ReturnValue => this.Procedure.ReturnValue;
		private Stack<StatementEntry> _sstack;
		private Stack<StatementEntry> Stack => _sstack;
		protected ContextState State { get; private set; }
		private int _tmpvarseed = 0;
		private int _labelseed = 0;
		private int _cursorslotlimit = 0;
		private Dictionary<ITableAlias, CursorOpen> _cursors;
		private List<ICursorAllocate> _allocations;
		public StatementContext(object bucket)
		{
			this.Procedure = (bucket as Procedure) ?? throw new ArgumentException("E4206-06: statement context requires [Procedure] argument.");
			this._sstack = new Stack<StatementEntry>();
			this._cursors = new Dictionary<ITableAlias, CursorOpen>();
			this._allocations = new List<ICursorAllocate>();
			_paramlist = new List<Instruction>();
			_inslist = new List<Instruction>();
		}

		public static bool Verbose => false;
		public bool ShowListing => ClassTrace.IsTraceEnabled(typeof(ParserListingTraceFlag));

		public override string ToString()
		{
			return this.GetType().Name + "(" + Procedure?.ToString() + ")";
		}

		private void Trace(string message, params object[] data)
		{
			if (Verbose) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		private void TraceListing(string format, params object[] args)
		{
			if (ShowListing)
			{
				Log.Debug(format, args);
			}
		}
				
		public SQLParserResult Transform()
		{
			// The foreach cast requires every statement to implement IAllocateVariables; this runs
			// before BeginProcedure, so allocation happens in the Initial state.
			foreach (IAllocateVariables s in Procedure.Statements) s.AllocateVariables(this);
			this.BeginProcedure();
			foreach (var s in Procedure.Statements)
			{
				Emit((object)s);
			}
			return this.EndProcedure();
		}

		internal void Emit(object argument)
		{
			switch (argument)
			{
				case Bucket b:
					this.Emit(b);
					break;
				case Instruction op:
					this.Emit(op);
					break;
				case IEnumerable<Instruction> list:
					foreach (var op in list) this.Emit(op);
					break;
				default:
					if (argument is null) throw new ArgumentException("E3075-11: SOLDATRA emit argument required.");
					throw new ArgumentException("E3075-12: SOLDATRA emit argument [" + argument + "] was not accepted.");
			}
		}

		/// <summary>
		/// Returns the previous map so the caller can restore it; while a map is set, buckets are
		/// swapped for replacements and SELECT cursors are rejected.
		/// </summary>
		internal IBucketMap SetBucketMap(IBucketMap map)
		{
			var previous = this.BucketMap;
			this.BucketMap = map;
			return previous;
		}
		
		public Label CreateLabel()
		{
			// Combines the innermost statement's ID with a seed shared by the whole context:
			// statement 7 with the seed at 2 gives s7_l3, and outside any statement spr_l3.
			var s = (Ancestors.Any() ? Ancestors.First().ID.ToString() : "pr");
			var l = "s" + s + "_l" + (++_labelseed).ToString();
			return CreateLabel(l);
		}

		public Label CreateLabel(IStatement s, string tag)
		{
			// No counter is added here, so the same statement and tag always yield the same Label.
			return CreateLabel("s" + s.ID.ToString() + "_" + tag);
		}
		
		public Label CreateLabel(string tag)
		{
			
			if (!this._labels.TryGetValue(tag, out Label result))
			{
				this._labels[tag] = result = new Label(tag);
			}
			return result;
		}

		public void SetLabel(Label label)
		{
			label = label ?? throw new ArgumentNullException(nameof(label));
			// The label points at the index the next body instruction will receive and is attached
			// to that instruction when it is appended.
			label.Location = this._inslist.Count;
			_pendinglabels.Add(label);
			TraceListing("{0}:", label.Tag);
		}

		#region Variables
		private void AddVariable(Variable variable)
		{
			((Procedure)Procedure).AddVariable(variable);
		}
		
		public Variable AllocateVariable(IDataType dt, string name = null)
		{
			// Temporary names use the shared seed with two digits: $T01, $T02, and $T100 after 99.
			name = name ?? ("$T" + (++_tmpvarseed).ToString("D2"));
			var var = new Variable(name, dt) { IsTemporary = true };
			return AllocateVariable(var);
		}
		
		public Variable AllocateVariable(Variable argument)
		{
			// Allocation throws once EndProcedure has moved to Trailer, because the variable count
			// has already been taken by then.
			switch (State)
			{
				case ContextState.Initial:
				case ContextState.Body:
					AddVariable(argument);
					break;
				default:
					throw new InvalidOperationException("E4205-04: cannot allocate variable in state [" + State + "].");
			}
			return argument;
		}

		public void ReleaseVariable(Variable variable)
		{
		}
		#endregion

		#region Context state
		private void SetState(ContextState snew)
		{
			// Setting the current state again does nothing; otherwise only Initial to Body and
			// Body to Trailer pass the checks.
			if (snew != State)
			{
				switch (State)
				{
					case ContextState.Initial:
						RuntimeChecking.Check(snew == ContextState.Body);
						break;
					case ContextState.Body:
						RuntimeChecking.Check(snew == ContextState.Trailer);
						break;
					default:
						RuntimeChecking.Check(false);
						break;
				}
				this.State = snew;
			}
		}
		#endregion

		#region Cursors and Spoolers
		public CursorOpen GetCursor(ITableAlias table)
		{
			if (!_cursors.TryGetValue(table, out var cursor))
			{
				throw new ArgumentException("E2049-36: cursor for table [" + table + "] was not found in context [" + this + "].");
			}
			return cursor;
		}

		private void AllocateCursor(ICursorAllocate cursor)
		{
			int slot;
			// Reuses the oldest freed slot when there is one: open A gets 0, open B gets 1,
			// closing A frees 0, open C gets 0 again, and the limit stays 2.
			if (_unusedslots.Any())
			{
				slot = _unusedslots.Dequeue();
			}
			else
			{
				slot = _cursorslotlimit++;
			}
			cursor.Slot = slot;
			// Only cursor opens are registered by alias, so a later open on the same alias
			// replaces the earlier entry; every allocation is kept for MapCursors.
			if (cursor is CursorOpen co) {
				_cursors[co.Alias] = co; }
			this._allocations.Add(cursor);
		}

		private void ReleaseCursor(CursorClose close)
		{
			var open = close.Cursor;
			// Links the close back to its open so the cursor listing can print both instruction
			// indexes.
			open.Close = close;
			this.ReleaseAllocation(close);
		}
		
		private void ReleaseAllocation(ICursorRelease release)
		{
			_unusedslots.Enqueue(release.Open.Slot);
		}
		
		private int MapCursors()
		{
			TraceListing(";\tcursors:");
			foreach (var entry in _allocations)
			{
				if (entry is CursorOpen co)
				{
					TraceListing(";  {0,3} CURSOR {1,-20} {2:X4} {3:X4}", entry.Slot, co.Table.Name, co.Index, co.Close.Index);
				}
				else if (entry is SpoolerCreate)
				{
					TraceListing(";  {0,3} SPOOLER", entry.Slot);
				}
				// Slots map to negative stack indexes: slot 0 becomes -1 and slot 2 becomes -3.
				entry.StackIndex = -1-entry.Slot;
			}
			// Because freed slots are reused first, the limit is the most slots in use at once,
			// and it becomes the cursor count.
			return _cursorslotlimit;
		}
		#endregion

		#region Procedure Begin/End
		private void BeginProcedure()
		{
			// Switching to Body first sends the following instructions to the body list and not to
			// the parameter list.
			this.SetState(ContextState.Body);
			EmitComment("PROCEDURE " + Procedure.Name.SQLIDQuote());
			this.ReturnLabel = this.CreateLabel("endofprocedure");
			this.Begin = new ProcedureBegin(Procedure);
			this.SetState(ContextState.Body);
			this.Enter = new ProcedureEnter();
			Emit(Enter);
			this.Balance = 0;
			EmitParameterValidationStep();
		}

		private void EmitParameterValidationStep()
		{
			// Parameters are reversed, so for (a, b, c) c gets ParameterIndex 0 and a gets 2.
			var args = Procedure.Parameters.Reverse().ToArray();
			for (int i = 0; i < args.Length; i++)
			{
				var par = args[i];
				par.ParameterIndex = i;
				var hasdefault = par.DefaultValue != null;
				var nonarg = par.DataType is SOLDATRA.DataTypes.UndefinedDataType;
				var optional = hasdefault || nonarg;
				EmitComment("parameter " + par.Name);
				Emit(new ParameterLoad(par){Optional=optional});
				// For an optional typed parameter, a copy of the value is tested for NULL. A
				// non-NULL value jumps to end and is kept; a NULL is popped and replaced by the
				// default or NULL. Parameters of undefined type skip this.
				if (optional && !nonarg)
				{
					var end = CreateLabel();
					Emit(new Duplicate());
					Emit(new UnaryOperation(new IsNullOperator(), DataTypeFactory.BIT));
					Emit(new BranchIfFalse(end));
					Emit(new Pop());
					if (hasdefault)
					{
						Emit(par.DefaultValue);
					}
					else
					{
						Emit(new LoadNull());
					}
					SetLabel(end);
				}
				Emit(new ConvertValue(par.DataType));
				Emit(new VariableSet(par));
			}
		}

		/// <summary>
		/// Runs lazily as the script builder enumerates it, and MemoryRequired is assigned only
		/// when enumeration reaches the end.
		/// </summary>
		private IEnumerable<Instruction> GetPreamble()
		{
			yield return Begin;
			List<IVariable> variables = Procedure.Variables.Reverse().ToList();
			int spacerequired = 0;
			foreach (var v in variables)
			{
				var dt = v.DataType;
				RuntimeChecking.Check(dt != null);
				// The sum of variable requirements has a floor of 1024: a sum of 300 gives 1024
				// and a sum of 2000 gives 2000.
				spacerequired += dt.GetMemorySpaceRequired();
				yield return new VariableInit(v);
			}
			var locks = Procedure.Locks;
			if (locks != null) yield return new LockSelect(locks);
			else if (Procedure.Locks == null)
			{
				// Without declared locks, a shared database lock and an exclusive lock on the user
				// schema are requested.
				var lockdefault = new Language.Locking.LockSelectStatement();
				lockdefault.AddEntry(PhysicalSchema.LOCK_TYPE.LockDatabase, PhysicalSchema.LOCK_MODE.LockShared, (string)null);
				lockdefault.AddEntry(PhysicalSchema.LOCK_TYPE.LockSchema, PhysicalSchema.LOCK_MODE.LockExclusive, "user");
				yield return new LockSelect(lockdefault.Entries);
			}
			else
			{
				throw new ArgumentException("E4411-16: locks [" + Procedure.Locks + "] was not supported.");
			}
			//default procedure attributes
			Begin.MemoryRequired = spacerequired > 1024 ? spacerequired : 1024;
		}

		private SQLParserResult EndProcedure()
		{
			this.SetState(ContextState.Trailer);
			var pr = new SQLParserResult();
			pr.Parameters = Procedure.Parameters;
			var numberofcursors = this.MapCursors();
			var numberofvars = Procedure.Variables.Count();
			// The cursor count is known only after the whole body is emitted, so it is written
			// back into the entry instruction here.
			Enter.CursorCount = numberofcursors;
			// Jumps to ReturnLabel land on the leave instruction, whose StackCount covers all
			// variables and cursor slots.
			this.SetLabel(ReturnLabel);
			Emit(new ProcedureLeave() { StackCount = numberofvars + numberofcursors});
			Emit(new ProcedureReturn());
			// Script layout is parameter instructions, then the preamble, then the body.
			var scripter = new VmScriptBuilder()
				.WithInstructions(_paramlist, true)
				.WithInstructions(GetPreamble(), true)
				.WithInstructions(_inslist, false);
			if (ShowListing)
			{
				Log.CreateDebug().WithHeader("U4205-10: statement context [" + Procedure + "]:")
					.WithData(scripter.Listing)
					.Submit();
			}
			pr.CommandCode = scripter.ToByteArray();
			pr.Listing = scripter.Listing;
			return pr;
		}
		#endregion

		#region Emitters
		private void CheckCursorAccess(CursorOperation cop)
		{
			if (BucketMap != null)
			{
				if (cop.Cursor.Alias.Action == TableAction.SELECT) throw new Exception("R4210-05: attempt to use cursor in spooler stage.");
			}
		}

		private void AppendInstruction(Instruction op)
		{
			// In Initial only load and lock instructions are accepted; they skip label and comment
			// attachment and get no index.
			if (State == ContextState.Initial)
			{
				RuntimeChecking.Check(op is LoadInstruction || op is LockSelect);
				_paramlist.Add(op);
			}
			else
			{
				// VariableInit is rejected here because the preamble emits one for each procedure
				// variable.
				RuntimeChecking.Check(!(op is VariableInit));
				if (op is CursorOperation co) CheckCursorAccess(co);
				int i;
				op = op.WithLabelsBefore(_pendinglabels);
				_pendinglabels.Clear();
				op = op.WithComments(_pendingcomments);
				_pendingcomments.Clear();
				i = _inslist.Count;
				_inslist.Add(op);
				op.Index = i;
			}
		}

		/// <summary>
		/// AllowVariables stays true only while every instruction added so far is a VariableInit or
		/// a cursor allocation; after any other instruction it stays false.
		/// </summary>
		protected class StatementEntry
		{
			public IStatement Statement { get; }
			public RecordSetHeader RSHeader { get; set; }
			public bool AllowVariables { get; private set; }

			public StatementEntry(IStatement statement) { this.Statement = statement; this.AllowVariables = true; }

			public bool AddVariable(IVariable argument)
			{
				return this.AllowVariables;
			}

			public void AddInstruction(Instruction op)
			{
				AllowVariables = AllowVariables && (op is VariableInit || op is ICursorAllocate);
			}
		}

		private void Push(IStatement statement)
		{
			_sstack.Push(new StatementEntry(statement));
		}

		private void Pop(IStatement statement)
		{
			// Pops must mirror pushes, so the statement checked has to be the one on top.
			RuntimeChecking.Check(statement == Current.Statement);
			_sstack.Pop();
		}

		private void OnEmitRecordSetHeader(RecordSetHeader argument)
		{
			// Only one record set header may be open across the whole stack, and it must be
			// emitted inside a statement, because Current is dereferenced.
			RuntimeChecking.Check(!_sstack.Any(s => s.RSHeader != null), "E4205-03: nested record header.");
			Current.RSHeader = argument;
		}

		private void OnEmitRecordSetComplete(RecordSetComplete argument)
		{
			RuntimeChecking.Check(Current.RSHeader != null);
			Current.RSHeader = null;
		}

		public void EmitComment(string comment)
		{
			// Multi-line text is split into lines that wait for the next body instruction.
			using (var sr = new StringReader(comment))
			{
				for (; ; )
				{
					var comm = sr.ReadLine();
					if (comm is null) break;
					_pendingcomments.Add(comm);
				}
			}
		}

		private void Emit(Instruction op)
		{
			AppendInstruction(op);
			TraceListing("    {0:X4} {1,3} {2}", op.Index, Balance, op);
			Current?.AddInstruction(op);
			// A CursorClose frees its open's slot and links the two; any other release frees its
			// open's slot directly.
			if (op is ICursorAllocate call) AllocateCursor(call);
			else if (op is ICursorRelease crel){
				if (op is CursorClose cc) ReleaseCursor(cc);
				else ReleaseAllocation(crel);
			} else if (op is RecordSetHeader srh) { OnEmitRecordSetHeader(srh); }
			else if (op is RecordSetComplete scm) { OnEmitRecordSetComplete(scm); }
			Balance += op.Balance;
		}

		private void Emit(Bucket bucket)
		{
			// Replacement comes before dispatch, so a mapped bucket is emitted as its substitute.
			bucket = BucketMap?.TryGetReplacement(bucket) ?? bucket;
			switch (bucket)
			{
				// Cases match in order, so a statement is pushed and emitted here even if it also
				// implements IGenerateCode.
				case Statements.Abstract.Statement s:
					EmitStatement(s);
					break;
				case IGenerateCode ins:
					ins.Emit(this);
					break;
				case VariableReference vref:
					EmitVariableValue(vref);
					break;
				// A constant loads its value.
				case Language.Expressions.Constant c:
					Emit(c.GetLoadInstruction());
					break;
				case Language.Queries.ColumnReference _:
					throw new CodeGenerationException("E2619-18: unexpected [" + bucket.GetType().Name + "] in evaluation argument, did you forget to validate?");
				case Language.Expressions.LabeledExpression le:
					Emit(le.Item);
					break;
				default:
					throw new CodeGenerationException("E2619-17: SQL generator did not accept [" + bucket.GetType().Name + "]-bucket.");
			}
		}

		private void EmitStatement(Statements.Abstract.Statement statement)
		{
			this.Push(statement);
			// The start index is the statement's first instruction, which also carries the comment
			// with its ID and reparseable text.
			statement.StackIndexStart = _inslist.Count;
			EmitComment(statement.ID.ToString() + ") " + statement.GetReparseableString());
			statement.Emit(this);
			this.Pop(statement);
		}

		private void EmitVariableValue(Procedures.VariableReference vref)
		{
			var variable = vref.Variable;
			Emit(new VariableGet(variable));
		}
		#endregion
	}
}
