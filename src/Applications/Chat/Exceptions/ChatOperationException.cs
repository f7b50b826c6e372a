using System;

namespace Applications.Chat.Exceptions
{
	/// <summary> An exception that indicates the chat operation. </summary>
	public class ChatOperationException : ApplicationException
	{
		/// <summary>
		/// The inner exception is optional and defaults to null.
		/// </summary>
		public ChatOperationException( string message, Exception inner = null ) : base( message, inner )
		{
		}
	}
}
