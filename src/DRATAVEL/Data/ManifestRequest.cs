/*
 * Carries a manifest action with a content type, content key and content bytes.
 */
using System;

namespace DRATAVEL.Data
{
	public class ManifestRequest
	{
		public string Action;
		public string ContentType;
		public byte[] ContentKey;
		public byte[] Content;

		public ManifestRequest()
		{ }
	}
}
