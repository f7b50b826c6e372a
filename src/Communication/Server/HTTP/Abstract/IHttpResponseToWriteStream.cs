namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// What the response's output stream asks of the response.
	/// </summary>
	public interface IHttpResponseToWriteStream
	{
		/// <summary>
		/// Appends content; returns once the bytes are taken.
		/// </summary>
		void WriteContent(byte[] buffer, int offset, int count);
	}
}
