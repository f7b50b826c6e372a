using SOLDATRA.DataTypes;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Expressions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Flow;
using System.Linq;

namespace SOLDATRA.Language.Functions
{
	/// <summary>
	/// A call of a built-in function: the arguments are pushed in order and the library computes
	/// the result. CONVERT takes its result type as its first argument, which pushes nothing.
	/// </summary>
	internal class FunctionCall : Bucket, IGenerateCode
	{
		public FunctionIdentifier ID { get; }

		public string FunctionName => ID.ToString();

		public ValueList Arguments { get; }

		public FunctionCall(FunctionIdentifier id, ValueList arguments)
		{
			ID = id;
			Arguments = arguments ?? new ValueList();
		}

		/// <summary>
		/// The arguments that are values; a leading type reference is not one.
		/// </summary>
		private Bucket[] ValueArguments => Arguments.Where(a => !(a is DataTypeReference)).ToArray();

		public override IDataType GetDataType()
		{
			var reference = Arguments.OfType<DataTypeReference>().FirstOrDefault();
			if (reference != null) return reference.GetDataType();
			return _dt ?? new UndefinedDataType();
		}

		public override void Validate(Abstract.ISQLResolutionContext nc)
		{
			base.Validate(nc);
			for (int i = 0; i < Arguments.Count; i++)
				Arguments[i] = nc.ValidateBucket(Arguments[i]);
		}

		public override void AllocateVariables(StatementContext context)
		{
			foreach (var a in Arguments) a.AllocateVariables(context);
			base.AllocateVariables(context);
		}

		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append(FunctionName);
			sb.Append("(");
			for (int i = 0; i < Arguments.Count; i++)
			{
				if (0 < i) sb.Append(", ");
				Arguments[i].GetReparseableString(sb);
			}
			sb.Append(")");
		}

		public void Emit(StatementContext context)
		{
			var values = ValueArguments;
			foreach (var v in values) context.Emit(v);

			if (values.Length == Arguments.Count)
				context.Emit(new Call(this));
			else
				context.Emit(new CallVarg(this, GetDataType(), values.Length));
		}
	}
}
