/*
 * Shared base for statement generators. Each generator appends instructions, buckets, comments and
 * labels to a StatementContext for one statement. The helpers push operand values before the
 * instruction that consumes them, so each group below emits in stack order. Variable names and
 * label tags are made unique per statement from BaseStatement.ID, with a per-generator counter for
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.DML;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Language.Syntax;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Cursor;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Record;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;
using SOLDATRA.Tokens;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Parser.Generate
{
	using L = ConstantSyntax;

	internal abstract class StatementGenerator:IStatementGenerator
	{
		public StatementContext Context { get; }

		protected IStatement BaseStatement { get; }

		public StatementGenerator(StatementContext context, IStatement statement)
		{
			// A null context throws at once. A null statement is accepted, but named variables and
			// statement labels later read BaseStatement.ID.
			Context = context ?? throw new ArgumentNullException(nameof(context));
			BaseStatement = statement;
		}

		public abstract void Generate();

		public override string ToString()
		{
			return GetType().Name;
		}
		protected virtual bool ShowVerbose
		{
			get { return ClassTrace.IsTraceEnabled(typeof(StatementGeneratorTraceFlag)); }
		}

		protected void Check(bool condition, string message = null)
		{
			RuntimeChecking.Check(condition, message);
		}

		/// <summary>
		/// Nothing is logged unless condition holds; the header left-aligns the generator's name in
		/// 30 characters before the message.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// Counts only named allocations and belongs to this generator instance.
		/// </summary>
		private int _lastvariablenumber = 0;

		protected IVariable AllocateVariable(IDataType datatype, string name = null)
		{
			if (name != null)
			{
				// E.g. statement 7 with its third named variable "count" gives "$L7_3_count".
				// Unnamed variables pass null on to the context.
				name = "$L" + BaseStatement.ID + "_" + (++_lastvariablenumber) + "_" + name;
			}
			return Context.AllocateVariable(datatype, name);
		}

		protected IVariable AllocateBitVariable(string name = null)
		{
			return AllocateVariable(DataTypeFactory.BIT, name);
		}


		/// <summary>
		/// Buckets are tested before instructions. Any other object throws NotSupportedException
		/// E5032-03, and null throws ArgumentNullException.
		/// </summary>
		protected void Emit(object argument)
		{
			var bucket = argument as Bucket;
			if (bucket != null)
			{
				Context.Emit(bucket);
				return;
			}
			var instruction = argument as Instruction;
			if (instruction != null)
			{
				Context.Emit(instruction);
				return;
			}
			if (argument != null)
			{
				throw new NotSupportedException("E5032-03: could not emit [" + argument + "].");
			}
			throw new ArgumentNullException(nameof(argument));
		}

		protected void EmitComment(string comment)
		{
			Context.EmitComment(comment);
		}

		/// <summary>
		/// A conversion to the output's type is emitted only when both arguments are buckets whose
		/// TypeIDs differ. If either is not a bucket, only a warning is logged.
		/// </summary>
		protected void EmitConvertValue(object output, object input)
		{
			var o = output as Bucket;
			Bucket i;
			if ((o != null) && ((i = input as Bucket) != null))
			{
				if (o.BucketDataType.TypeID != i.BucketDataType.TypeID)
				{
					Emit(new ConvertValue(o.BucketDataType));
				}
			}
			else
			{
				Log.CreateWarning()
					.WithHeader("W4302-10: expected buckets, got ([" + output + "], [" + input + "]).")
					.Submit();
			}
		}

		/// <summary>
		/// A missing or relation-free condition is replaced by the constant 1.
		/// </summary>
		protected void EmitCondition(AllCondition condition)
		{
			if (condition != null && condition.Relations.Any())
			{
				Emit(condition);
			}
			else
			{
				Emit(L.Parse(new Number(1)));
			}
		}

		/// <summary>
		/// For each binding, the value is pushed and converted to the column's type if needed, and
		/// only then is the field set, so the set consumes the converted value.
		/// </summary>
		protected void EmitCursorSetBindings(CursorOpen cursor, IEnumerable<ColumnValueBinding> pairs, CursorDataClass cls = CursorDataClass.Insert)
		{
			foreach (var pair in pairs)
			{
				Emit(pair.Value);
				EmitConvertValue(pair.Column, pair.Value);
				Emit(new CursorSetField(cursor, pair.Column, cls));
			}
		}

		protected void EmitAssignments(IEnumerable<Bucket> values)
		{
			// OfType below would quietly skip any other bucket, so this check rejects them first.
			Check(values.All(e => (e is VariableAssignment)));
			foreach (var variableassignment in values.OfType<VariableAssignment>())
			{
				Emit(variableassignment.Value);
				Emit(new VariableSet(variableassignment.Variable));
			}
		}

		/// <summary>
		/// Values are emitted last to first between RecordBegin and RecordEnd. For a variable
		/// assignment only its value is emitted.
		/// </summary>
		protected void EmitRecord(IEnumerable<Bucket> values)
		{
			Emit(new RecordBegin());
			foreach (var bucket in values.Reverse())
			{
				var variableassignment = bucket as VariableAssignment;
				if (variableassignment != null)
				{
					Emit(variableassignment.Value);
					continue;
				}
				Emit(bucket);
			}
			Emit(new RecordEnd());
		}

		protected void EmitVariableSet(IVariable variable, int value)
		{
			Emit(new VariableWrite(variable, value));
		}

		protected void EmitVariableGet(IVariable variable)
		{
			Emit(new VariableGet(variable));
		}

		/// <summary>
		/// Pushes the constant, then the variable, and compares the two using the variable's own
		/// data type.
		/// </summary>
		protected void EmitVariableCompareEqual(IVariable variable, int value)
		{
			Emit(new LoadInt32(value));
			Emit(new VariableGet(variable));
			Emit(BinaryOperation.CompareEqual(variable.DataType));
		}

		protected void EmitVariableCompareEqual(IVariable variable, Bucket value)
		{
			Emit(value);
			Emit(new VariableGet(variable));
			Emit(BinaryOperation.CompareEqual(variable.DataType));
		}


		protected Label CreateLabel(string tag)
		{
			return Context.CreateLabel(tag);
		}

		/// <summary>
		/// E.g. statement 7, text "loop" and j 2 give "L7_loop_2"; a negative j leaves off the
		/// suffix.
		/// </summary>
		protected Label CreateStatementLabel(string text, int j = -1)
		{
			return CreateLabel("L" + BaseStatement.ID + "_" + text + (0 <= j ? "_" + j : ""));
		}

		protected void SetLabel(Label label)
		{
			Context.SetLabel(label);
		}
	}
}
