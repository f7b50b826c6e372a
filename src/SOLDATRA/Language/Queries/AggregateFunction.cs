/*
 * Base for aggregate calls in a query. Validation registers the function once with the enclosing
 * data query and takes its data type from the validated argument. Subclasses supply the
 * accumulation code, initialization loads null by default, and the final value is read back from
 * the variable of the attached Aggregate.
 */
using Common;
using SOLDATRA.Extensions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.Op.Stack;
using SOLDATRA.Op.Variables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLDATRA.Language.Queries
{
	internal abstract class AggregateFunction : Bucket, IBucketContainer, IGenerateCode
	{
		// attributes

		private bool _validated;


		public Aggregate Aggregate { get; set; }

		public Bucket Argument { get; set; }

		public override bool IsAggregateResult => true;

		public string Name  { get; set;}


		// constructors

		public AggregateFunction()
		{
			// remove the "Function" suffix from the type name
			Name = GetType().Name.TrimSuffix("Function").ToUpper();
		}


		public abstract void EmitAccumulator(StatementContext context);


		// runtime-checking

		IEnumerable<Bucket> IBucketContainer.GetDescendants(  )
		{
			if(Argument != null)
				yield return Argument;
		}


		// compile-checking

		public override void Validate(ISQLResolutionContext nc)
		{
			// The guard makes validation run only once, so a second call neither registers the
			// function with the query again nor revalidates the argument.
			if(!_validated)
			{ 
				if(nc is DataQueryStatement ds)
				{ 
					ds.AddAggregate(this);
					if(Argument!=null)
					{
						// ValidateBucket may return a different bucket, so the argument is
						// replaced by the result before its type is read. With no argument, no
						// data type is set here.
						Argument = nc.ValidateBucket(Argument);
						SetDataType(Argument.GetDataType());
					}
				}
				else
					throw new NotSupportedException($"E4211-08: aggregate not supported in [{nc}].");
				_validated=true;
			}
		}


		public override void GetReparseableString(IRewriteContext sb)
		{ 
			sb.Write(Name.ToUpper());
			sb.Write("(");
			// A null argument is written as a star, giving text such as NAME(*).
			sb.Write((object)Argument ?? "*");
			sb.Write(")");
		}


		public virtual void EmitInitialization(StatementContext context)
		{
			context.Emit(new LoadNull());
		}


		public void Emit(StatementContext context)
		{
			// Aggregate and its Variable must be set before code is emitted.
			context.Emit(new VariableGet(Aggregate.Variable));
		}
	}
}
