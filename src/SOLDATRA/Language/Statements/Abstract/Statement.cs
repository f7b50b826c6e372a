using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Queries.Conditions;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// Represents a complete SQL statement including its terminating semicolon.
	/// </summary>
	internal abstract class Statement : Bucket, IStatement
	{
		/// <summary>
		/// Shared by all statements and incremented without locking, so IDs are unique only when
		/// statements are built on one thread.
		/// </summary>
		static int _idseed;

		/// <summary>
        /// A unique runtime assigned identification for every SQL statement.
        /// </summary>
		public int ID
		{
			get;
		}
		
		/// <summary>
        /// Returns the type name followed by the statement identification.
        /// </summary>
        public override string ToString()
        {
            // Example: statement 12 of a given type prints as that type name followed by "(L12)".
            return this.GetType().Name + "(L" + this.ID.ToString() + ")";
        }

		/// <summary>
		/// The compile time assigned variable stack index where the statement result data storage starts.
		/// </summary>
		public int StackIndexStart { get; set; }

		/// <summary>
		/// Returns true if compile time or queryplan trace is enabled.
		/// </summary>
		protected override bool Verbose
		{
			get { return base.Verbose || Common.ClassTrace.IsTraceEnabled(typeof(SOLDATRA.Diagnostics.QueryPlanTraceFlag)); }
		}

		protected bool ShowPlan
		{
			get { return this.Verbose; }
		}

		protected Statement()
		{
			// Generates a unique ID
			this.ID = ++_idseed;
        }

        public abstract void Emit(StatementContext context);
	}
}
