using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Op.Errors;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Statements.Flow
{
	class RaiserrorStatement : FlowStatement
	{
		public string Message
		{
			get;
		}

		public int Severity
		{
			get;
		}

		public int State
		{
			get;
		}

		public RaiserrorStatement(string message, int severity, int state)
		{
			Message = message;
			Severity = severity;
			State = state;
		}


		/// <summary>
		/// The message goes ahead of the error as a warning, which the reader puts into the raised
		/// error the caller gets.
		/// </summary>
		public override void Emit(StatementContext context)
		{
			context.Emit(new Op.Load.LoadString(Message));
			context.Emit(new Op.Statements.Warning());
			context.Emit(new RaiseError(DB_STATUS.E_RAISERROR));
		}


	}
}
