namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// What a response may ask of its context.
	/// </summary>
	public interface IHttpContextToResponse
	{
		/// <summary>
		/// Tells the context that the response is ready to go out.
		/// </summary>
		void InitiateSending();
	}
}
