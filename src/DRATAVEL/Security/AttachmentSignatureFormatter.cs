using System;
using System.IO;
using Common;
using Security;
using Security.Context;
using DRATAVEL.Data;
using DRATAVEL.Serialization;

#pragma warning disable CA2208

namespace DRATAVEL.Security
{
	/// <summary>
	/// Class encapsulates the computation and verification of attachment signatures, the
	/// association of which is documented in APS: 4265-22.
	/// </summary>
	/// 
	public class AttachmentSignatureFormatter
	{
		public IAttachmentSigner Signer { get; }

		public SignatureMethod Method { get; set; }
		public DateTime SignatureTime { get; set; }
		
		public AttachmentSignatureFormatter (IAttachmentSigner signer)
		{
			// A signer is required because both signing and verifying call it.
			Signer = signer ?? throw new ArgumentNullException("signer");
		}

		[System.Diagnostics.Conditional("VERBOSE")]
		private void Trace (bool condition, Common.LogSeverity severity, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.Create (severity).WithHeader (message).WithData (data).Submit();
			}
		}

		/// <summary>
		/// Generate an signature for the attachment data presented.
		/// </summary>
		/// 
		/// <param name="sr">Reference to the signing user and key.</param>
		/// <param name="p">Attachment data being signed.</param>
		/// <param name="signaturetime">Signature time, or default for none.</param>
		/// <returns>An instance of a signature class data.</returns>
		/// 
		public AttachmentSignature ComputeSignature (SignerReference sr, AttachmentToBeSigned p, DateTime signaturetime = default(DateTime))
		{
			// A signer reference without a user name is rejected before any encoding or signing.
			var userName = sr.UserName ?? throw new ArgumentNullException("UserName");
			var encoded = EncodeTBS (p, signaturetime, sr.KeyIdentifier, out SignatureMethod method);

			var result = new AttachmentSignature();

			result.Method = method;
			result.UserName =		sr.UserName;
			result.KeyIdentifier = 	sr.KeyIdentifier;
			// The same signature time must be stored with the signature, because it changes the
			// encoded data and the method.
			result.SignatureTime =	signaturetime;
			result.VerifyData =		Signer.Sign (sr.KeyIdentifier, encoded);

			return (result);
		}

		/// <summary>
		/// Verify an attachment signature against its referent information.
		/// </summary>
		/// 
		/// <param name="p">Attachment data the signature is "to-be-signed" for.</param>
		/// <param name="sig">Signature data being validated.</param>
		/// <returns></returns>
		/// 
		public bool VerifySignature (AttachmentToBeSigned p, AttachmentSignature sig)
		{
			var encoded = EncodeTBS (p, sig.SignatureTime, sig.KeyIdentifier, out SignatureMethod method);

			// Verification rebuilds the encoded data from the stored time and key identifier, so
			// both must match what was signed.
			return Signer.Verify (sig.KeyIdentifier, encoded, sig.VerifyData);
		}

		private byte[] EncodeTBS (AttachmentToBeSigned p, DateTime tsig, string keyid, out SignatureMethod mout, SignatureMethod? mexpected = null)
		{
			// With no expected method given, a default time selects Ubiquitous and any real time
			// selects Extended.
			mout = mexpected ?? ((default(DateTime) == tsig) ? SignatureMethod.Ubiquitous : SignatureMethod.Extended);

			return new AttachmentSerializer().SerializeAttachmentToBeSigned (p, mout, tsig, keyid);
		}

		private byte[] EncodeTBS (AttachmentToBeSigned p)
		{
			return new AttachmentSerializer().SerializeAttachmentToBeSigned (p, SignatureMethod.Default, default(DateTime));
		}
	}
}
