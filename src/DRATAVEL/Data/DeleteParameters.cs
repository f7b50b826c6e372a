/*
 * Pairs a delete request, which names a content key and its retention parameters, with a response
 * type that has no fields.
 */
using System.Collections.Generic;

using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class DeleteRequest
	{
		public byte[] ContentKey;
		public List<RetentionParameters> Retention;

		public DeleteRequest() { }
	}

	public class DeleteResponse
	{
		public DeleteResponse() { }
	}
}
