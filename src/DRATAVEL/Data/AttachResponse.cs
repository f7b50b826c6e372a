/*
 * Holds the reply to an attach request: an anchor key plus a list of per-item AttachResult
 * records, each with disposition, timestamps, content, error status and signatures.
 */
using System;
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class AttachResponse
	{
		public byte[] AnchorKey = null;
		public List<AttachResult> Results = null;

		public AttachResponse() { }

		/// <summary>
		/// Creates Results on first use and returns the same instance for chaining; a null result
		/// is added as is.
		/// </summary>
		public AttachResponse WithResult(AttachResult result)
		{
			Results = Results ?? new List<AttachResult>();
			Results.Add(result);
			return this;
		}
	}

	public class AttachResult
	{
		public AttachDisposition Disposition;
		public DateTime InsertTime;
		public DateTime UpdateTime;
		public byte[] ContentKey;
		public string ContentType;
		public string ContentIndex;
		public byte[] Content;
		public ErrorStatusCode ErrorCode;
		public string ErrorMessage;
		public List<AttachmentSignature> Signatures;

		public AttachResult()
		{ }
	}
}
