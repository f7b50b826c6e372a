/*
 * Pairs a push request that names a source with a result type that has no fields.
 */
namespace DRATAVEL.Data
{
	public class PushRequest
	{
		public string Source = null;

		public PushRequest()
		{ }
	}

	public class PushResult
	{
		public PushResult()
		{ }
	}
}
