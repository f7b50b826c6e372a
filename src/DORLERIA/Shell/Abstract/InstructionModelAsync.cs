/*
 * Base for shell instructions. It gives them the repository manager, verbosity and warning
 * switches, and logging and check helpers. Verbosity comes from IsVerbose, which combines the
 * local flag with trace flags.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using Common;
using Security;

namespace DORLERIA.Shell.Abstract
{
    // Asynchronous interface for shell instructions.

    public abstract class InstructionModelAsync : IInstruction
    {
		#region Instance

		private bool _verbose;

		public abstract Task ExecuteAsync(IInstructionContext ic);

		#endregion

		#region Traits

		protected static IRepositoryManager RM
		{
			get => RepositoryManager.Instance;
		}

		public virtual bool Verbose
		{
			// Setting Verbose changes only the local flag. Reading it still returns true when the
			// instruction-verbose trace flag or a trace flag for this concrete type is on, so
			// setting false cannot silence those.
			get => this.IsVerbose();
            set => _verbose = value;
		}

		protected bool ShowWarnings
        {
            // Warnings show whenever the instruction is verbose or the warnings trace flag is on.
            get => Verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAWarningsTraceFlag));
        }

		#endregion

		#region Methods

        protected virtual bool IsVerbose()
		{
            return _verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAInstructionVerboseTraceFlag)) || Common.ClassTrace.IsTraceEnabled(this.GetType());
        }

        protected void SetVerbose(bool verbose)
		{
            _verbose = verbose;
        }

        public override string ToString() => this.GetType().Name;

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

		protected void Trace(bool condition, string message, params object[] data)
		{
            if(condition)
            {
                this.Trace(condition, LogSeverity.debug, message, data);
            }
		}

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                // Without a message, the text names the instruction through ToString, which
                // returns its type name.
                throw new ApplicationException(message ?? "M4940-05: instruction [" + this?.ToString() + "] check error.");
            }
        }

        #endregion
    }
}
