/*
 * Asks for the attachments under an anchor key, optionally filtered by parameters and optionally
 * with their content.
 */
namespace DRATAVEL.Data
{
	public class QueryRequest
	{
		public byte[] AnchorKey;
		public QueryParameters Parameters;
		public bool WantContent;

		public QueryRequest() { }
		/// <summary>
		/// WantContent defaults to true here, but the parameterless constructor leaves it false.
		/// </summary>
		public QueryRequest(byte[] anchorkey, bool wantcontent = true)
		{
			AnchorKey = anchorkey;
			WantContent = wantcontent;
		}

		public QueryRequest WithParameters(QueryParameters argument)
		{
			Parameters = argument;
			return this;
		}
		/// <summary>
		/// Replaces any existing parameters with new ones that set only the content type.
		/// </summary>
		public QueryRequest WithParameters(string contenttype)
		{
			return WithParameters(new QueryParameters() { ContentType = contenttype });
		}
	}
}
