/*
 * Shell command that prints the shared web-socket pool's socket list through the instruction
 * context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Communication.Client.WebSocket;

namespace DORLERIA.Shell.Model
{
	/// <summary>
	/// Outputs to console the contents of the web-socket pool object.
	/// </summary>
	[CommandName("web-socket-pool", "wspool")]
	class WebSocketPoolStatusInstruction : InstructionModelAsync
	{
        #region Instance

        public static WebSocketPoolStatusInstruction Parse(IEnumerable<string> tokens)
		{
			// Tokens are ignored, so any arguments are accepted and dropped.
			return new WebSocketPoolStatusInstruction();
		}

		public override Task ExecuteAsync(IInstructionContext ic)
        {
            ic.PrintWebSocketClientMD(WebSocketPool.Instance.GetSocketList());
            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
		}

        #endregion

    }
}
