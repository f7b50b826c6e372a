/*
 * Checks a signed CUBE attachment against the calling user's ticket and a signer certificate from
 * the data accessor. Verification requires an authenticated user name and derives a signer
 * reference from the signature. It checks signer permission unless the caller is that signer,
 * loads the first usable X.509 certificate, and verifies the signature over the anchor key and
 * attach parameters. Failures are collected into the returned SignatureStatus instead of being
 * thrown.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using Common;

using global::Security.Context;

using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.Exceptions;
using DRATAVEL.Converters;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network
{
	internal class HostSignatureValidator
	{
		protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(HostSignatureValidator));
		protected bool ShowSignature => ShowVerbose;
		protected bool ShowWarnings => ShowVerbose;

		public override string ToString() => GetType().Name;

		protected void Trace(bool condition, string message, params object[] data) {
			if (condition)
			{
				Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// Throws AttachmentSignatureException with the given message, or a default one when the
		/// message is null.
		/// </summary>
		protected void Check(bool condition, string message = null) {
			if (!condition)
			{
				throw new AttachmentSignatureException(message ?? "E4509-23: CUBE signature validator check.");
			}
		}

		/// <summary>
		/// A user signing as themselves skips the permission check; any other caller needs
		/// AttachmentSigner permission on that signer reference.
		/// </summary>
		protected void CheckSignerAccess(IFunctionCallContext fcc, IAuthorizationTicket ticket, SignerReference sigref)
		{
			// idea here is to ignore permissions for the ownership case:
			if (ticket.UserName != sigref.UserName)
			{
				if (!fcc.Dispatcher.CheckAccess(ticket, PermissionLevel.AttachmentSigner, sigref))
				{
					throw new AttachmentAccessException("E4838-14: attachment signer access not permitted.");
				}
			}
		}

		/// <summary>
		/// Exceptions from any step are stored in result.Error instead of propagating. Signer is
		/// set only after the signer resolves, and Error stays null only when nothing threw and
		/// IsValid is true.
		/// </summary>
		public SignatureStatus VerifyAttachmentSignature(IFunctionCallContext fcc, byte[] anchorkey, AttachParameters p, AttachmentSignature asig)
		{
			IAuthorizationTicket ticket = fcc.Ticket;
			SignerReference cid;
			SignatureStatus result = new SignatureStatus();

			try
			{
				Trace(ShowSignature, "M4288-11: CUBE method ATTACH signature validation ...", ObjectDebugFormatter.ToDebugString(asig), ObjectDebugFormatter.ToDebugString(ticket));

				Check(ticket.UserName != null, "E4288-12: authentication required.");
				cid = CertificateConverter.GetSignerReference(asig);
				CheckSignerAccess(fcc, ticket, cid);

				var signer = LookupSigner(fcc, cid);
				Check(signer != null, "E4509-26: attachment signer not resolved.");

				result.Signer = cid;	

				var attach = new AttachmentToBeSigned(anchorkey, p);
				result.IsValid = new AttachmentSignatureFormatter(signer).VerifySignature(attach, asig);
			}
			catch (Exception x)
			{
				result.Error = x;
			}
			finally
			{
				var error = result.Error;
				if (error != null)
				{
					if (ShowWarnings)
					{
						Log.Create(LogSeverity.warning)
							.WithHeader("W4510-09: CUBE attachment signature was NOT accepted: " + error.Message)
							.WithExceptionData(error)
							.Submit();
					}
				}
				else
				if (!result.IsValid)
				{
					result.Error = new CubeSignatureException("E4509-32: CUBE attachment signature validation failed.");
				}
			}
			return result; // assembled!
		}

		public IAttachmentSigner LookupSigner(IFunctionCallContext fcc, SignerReference sigref)
		{
			IAttachmentSigner signer = null;

			Trace(ShowVerbose, "R4288-14: CUBE host certificate lookup " + sigref.UserName + " ...", ObjectDebugFormatter.ToDebugString(sigref));
			// Certificates are tried in lookup order, entries that are not X.509 are skipped, and
			// the first one that loads is used; an empty lookup or one with no loadable entry
			// throws.
			foreach (var cd in fcc.DA.CertificateLookup(sigref)) {
				if ("X.509" == cd.CertificateType)
				{
					if (TryLoadX509Signer(cd.Encoded, out signer))
					{
						break; // the certificate is usable!
					}
				}
			}
			if (signer == null)
			{
				throw new ApplicationException("E4288-15: signer certificate not found.");
			}
			return signer;
		}

		/// <summary>
		/// A load failure is logged and reported as false, so the caller can try the next
		/// certificate.
		/// </summary>
		private bool TryLoadX509Signer(byte[] encoded, out IAttachmentSigner result)
		{
			try
			{
				X509Certificate2 certificate = new X509Certificate2(encoded);
				result = new X509AttachmentSigner(certificate);
				return true;
			}
			catch (Exception e)
			{
				Log.CreateWarning()
					.WithHeader("W4288-17: CUBE certificate loading error [" + e.GetType().Name + "]:", e)
					.Submit();
				result = null;
				return false;
			}
		}
	}
}
