/*
 * Adapts a synchronous Execute to the async instruction contract. ExecuteAsync runs Execute to
 * completion, so any exception Execute throws surfaces through the returned task.
 */
using System;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Abstract
{
    public abstract class InstructionModel : InstructionModelAsync
    {
		#region Overrides

		public abstract void Execute(IInstructionContext ic);

        protected void Required(bool condition, string message)
        {
            if (!condition)
            {
                throw new ArgumentException(message);
            }
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            this.Execute(ic);
            await Task.FromResult(0);
        }

        #endregion
    }
}
