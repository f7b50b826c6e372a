using System;

namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// What a context asks of its response while sending it: the encoded header first, then the
	/// content, a buffer at a time. The callback gets the byte count (0 at the end) or the error.
	/// </summary>
	public interface IHttpResponseToContext
	{
		void ReadEncodedHeader(byte[] buffer, Action<int, Exception> callback);

		void ReadContent(byte[] buffer, Action<int, Exception> callback);
	}
}
