/*
 * Resolves a signer reference to an X509 certificate. It asks the function call context's data
 * access for candidate certificate records and returns the first one typed "X.509" that also
 * loads. The group-reference overload only copies the user name and key identifier into a
 * SignerReference and delegates. Records that fail to parse are logged and skipped. If no record
 * loads, the lookup throws instead of returning null.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;
using DRATAVEL.Network.Abstract;
using Security;
using Security.Context;
using Security.P4536.Data;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Shared host-side certificate lookup, resolving a signer reference to a published X509 certificate
	/// via the centralized CUBE lookup.
	/// </summary>
	/// 
	static class CubeHostCertificateResolver
	{
#pragma warning disable CA1725 // Parameter names should match base declaration
		public static X509Certificate2 LookupCertificate (this IFunctionCallContext fcc, GroupSignerReference sigref)
#pragma warning restore CA1725 // Parameter names should match base declaration
		{
			return LookupCertificate (fcc, new SignerReference { UserName = sigref.UserName, KeyIdentifier = sigref.KeyIdentifier });
		}

		public static X509Certificate2 LookupCertificate (this IFunctionCallContext fcc, SignerReference sigref)
		{
			X509Certificate2 cert = null;

			Trace (ShowVerbose, "R4288-74: CUBE host certificate lookup " + sigref.UserName + " ...", sigref.ToDebugString());

			foreach (var item in fcc.DA.CertificateLookup (sigref))
			{
				// Records of any other certificate type are skipped without a log entry.
				if (item.CertificateType == "X.509")
				{
					var candidate = TryLoadX509Certificate (item.Encoded);

					if (null != candidate)
					{
						cert = candidate;
						// The order of the lookup results decides the winner, because later
						// records are never examined once one loads.
						break;
					}
				}
			}

			if (null == cert)
			{
				throw new ApplicationException ("E4288-15: certificate not found.");
			}

			return cert;
		}

		private static X509Certificate2 TryLoadX509Certificate (byte[] encoded)
		{
			X509Certificate2 cert = null;

			try
			{
				// A parse failure is logged and becomes null, so the loop moves on to the next
				// record.
				cert = new X509Certificate2 (encoded);
			}
			catch (Exception e)
			{
				Warning (true, "W4288-17: CUBE certificate loading error [" + e.GetType().Name + "]:", e);
			}

			return cert;
		}

		private static bool ShowVerbose	{ get { return ClassTrace.IsTraceEnabled (typeof(CubeHostCertificateResolver)); } }
		private static void Trace (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.CreateDebug().WithHeader ("[{0,-30}] {1}", nameof(CubeHostCertificateResolver), message).WithData (data).Submit();
			}
		}

		private static void Warning (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Common.Log.CreateDebug().WithHeader ("[{0,-30}] {1}", nameof(CubeHostCertificateResolver), message).WithData (data).Submit();
			}
		}

	}
}
