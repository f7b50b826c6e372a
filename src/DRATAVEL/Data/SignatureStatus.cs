/*
 * Records a signer reference, whether the signature is valid, and any error that occurred.
 */
using System;

using Security.Context;

namespace DRATAVEL.Data
{
	public class SignatureStatus
	{
		public SignerReference Signer;
		public bool IsValid;
		public Exception Error;

		public SignatureStatus()
		{ }
	}
}
