/*
 * Overrides the signer-lookup step of a group certificate validator. It forwards each group signer
 * reference, with the function call context fixed at construction, to the shared CUBE host
 * certificate lookup.
 */
using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using Timer = System.Timers.Timer;
using Common;
using Common.Stateful;
using Security;
using Security.Context;
using Security.P4536;
using Security.X500;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Implements a group certificate validator that resolves signer certificates via the CUBE host
	/// certificate lookup.
	/// </summary>
	///
	class CubeGroupCertificateValidator : GroupCertificateSerializerBase
	{
		public IFunctionCallContext FCC { get; }

		public CubeGroupCertificateValidator (IFunctionCallContext fcc)
		{
			// A null context is rejected here, not at the first signer lookup.
			FCC = fcc ?? throw new ArgumentNullException("fcc");
		}

		protected override X509Certificate2 ResolveSigner (global::Security.P4536.Data.GroupSignerReference sigref)
		{
			return CubeHostCertificateResolver.LookupCertificate (FCC, sigref);
		}
	}
}
