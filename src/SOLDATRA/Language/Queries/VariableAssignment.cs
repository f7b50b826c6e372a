/*
 * Assignment of an expression to a variable inside a query, written as name = value. Validation
 * resolves the variable and the value and records whether their type IDs differ. Emission pushes
 * the value, converts it to the variable's type when needed, and stores it in the variable. Its
 * aggregate status follows the value.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Procedures;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;
using System.Collections.Generic;

namespace SOLDATRA.Language.Queries
{
	internal class VariableAssignment : Bucket, IBucketContainer, IGenerateCode
	{
		// attributes

		private VariableReference						_vref;
		private bool									_conversionrequired;

		public Bucket									Value { get; private set; }
		public IVariable								Variable => _vref.Variable;

		public override bool							IsAggregateResult => Value.IsAggregateResult;


		// constructors

		public VariableAssignment(VariableReference vref, Bucket value)
		{
			_vref = vref;
			Value = value;
		}


		// run-time

		IEnumerable<Bucket> IBucketContainer.GetDescendants()
		{
			yield return Value;
		}


		// compile-time

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append(Variable.Name);
			sb.Append(" = ");
			Value.GetReparseableString(sb);
		}


		public override  void Validate(ISQLResolutionContext ns)
		{
			// The variable reference is validated first, so Variable is available for the type
			// comparison below.
			ns.Validate( _vref);

			Value = ns.ValidateBucket( Value );
			// Types are compared by TypeID only; a mismatch adds a ConvertValue step in Emit.
			_conversionrequired = Value.BucketDataType.TypeID != Variable.DataType.TypeID;

			// The assignment takes the variable's type, not the value's.
			SetDataType( Variable.DataType );
		}


		public override void AllocateVariables(StatementContext context)
		{
			Value.AllocateVariables(context);
		}

		public void Emit(StatementContext context)
		{
			context.Emit( Value );
			if (_conversionrequired)
			{
				context.Emit(new ConvertValue(Variable.DataType));
			}
			context.Emit( new VariableSet( Variable ) );
		}
	}
}
