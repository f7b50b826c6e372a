/*
 * Builds error records whose message comes from an exception, a plain string, or is left unset.
 */
using QUASADEX.Commands;
using QUASADEX.Commands.Errors;
using System;

namespace Applications.Chat.Data
{
	/// <summary> Error information. </summary>
	public class ChatErrorInfo : ErrorInfo
	{
		public ChatErrorInfo()
		{
		}

		public ChatErrorInfo( Exception error )
		{
			// Only the exception's message text is copied, not its type or stack trace.
			Message = error.Message;
		}

		public ChatErrorInfo( string message )
		{
			Message = message;
		}
	}
}
