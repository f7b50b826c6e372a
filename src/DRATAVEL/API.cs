namespace DRATAVEL
{
	/// <summary>
	/// The CUBE web API.
	/// </summary>
	public static class API
	{
		/// <summary>
		/// Methods of the CUBE web API; a request names one as the first segment of its path,
		/// else by its HTTP verb.
		/// </summary>
		public enum CUBE_METHOD
		{
			STATUS,
			AUTH,
			ATTACH,
			DELETE,
			GET,
			HEAD,
			MANIFEST,
			QUERY,
			RETAIN,
			PUT,
			SUBSCRIBE,
			PULL,
			PUSH,
			OPTIONS,
		}
	}
}
