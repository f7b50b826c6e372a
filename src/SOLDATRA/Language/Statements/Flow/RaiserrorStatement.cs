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


		public override void Emit(StatementContext context)
		{
			context.Emit(new RaiseError(DB_STATUS.E_RAISERROR));
		}


	}
}
