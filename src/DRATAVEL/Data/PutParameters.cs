/*
 * Pairs a put request, which carries retention parameters, a content key and a length, with a
 * response that carries a key and a length. Fields default to null and zero.
 */
using System.Collections.Generic;

using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class PutParameters
	{
		public List<RetentionParameters> Retention = null;
		public byte[] ContentKey = null;
		public long ContentLength = 0;

		public PutParameters() { }
	}

	public class PutResponse
	{
		public byte[] ContentKey = null;
		public long ContentLength = 0;

		public PutResponse() { }
	}
}
