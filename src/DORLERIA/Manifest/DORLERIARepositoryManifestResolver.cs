/*
 * Finds and verifies the manifest that a repository publishes about itself.
 * SearchRepositoryManifest reads the repository's session status and builds the owner's security
 * context from the status certificate. It then searches repository-type publications by the
 * repository's anchors and returns the first result whose manifest owner and signatures all match
 * that owner. A found manifest is registered with the collection's trust before it is returned;
 * otherwise null is returned. Validation failures are raised through Check and caught per header,
 * so one bad result only moves the search on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;

using Common;
using Common.Stateful;

using Security.Context;

namespace DORLERIA.Manifest
{
	public class DORLERIARepositoryManifestResolver : StatefulObject
	{
		public DORLERIARepositoryManifestResolver(ICollectionManager collections)
		{
			Collections = collections ?? throw new ArgumentNullException(nameof(collections));
			// Built on first use, which only happens when a signature still needs validating.
			_certificateresolver = new Lazy<ICertificateResolver>(() => { return new DORLERIACertificateResolver(Collections); });
		}

		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryManifestResolver));

		/// <summary>
		/// Logs the failure only when verbose tracing is on, but always throws.
		/// </summary>
		private void Check(bool condition, string message)
		{
			if (!condition)
			{
				Warning(Verbose, $"[{this,-30}] #####: CHECK FAILED: {message}");
				throw new ApplicationException(message);
			}
		}

		protected IManifestCache Cache => Collections.ManifestCache;

		protected ICertificateResolver CertificateResolver => _certificateresolver.Value;

		protected ICertificateManager Certificates => Collections.Certificates;

		protected ICollectionManager Collections { get; }

		public async Task<IManifestEntry> SearchRepositoryManifest(IRepositoryLocator repository, ISecurityContext security)
		{
			IManifestEntry mentry = null;
			RepositorySessionStatus rss = await repository.GetStatus(security);

			if (rss.Error is { } e)
				throw e.PreserveStackTrace();

			// Throws if the status lacks an owner or a certificate, or if they disagree; the
			// returned context is the certificate's identity.
			ISecurityContext owner = CheckRepositoryStatus(repository, rss);
			byte[][] anchors = PublicationOperations.GetRepositoryAnchors(repository, rss.StorageKey).ToArray();
			PublicationSearchResult psr = await new SearchTask(repository, security).WithContentType("x-application/pub-4504-17-repository").WithAnchors(anchors).Start();

			if (psr.Manifests.Any())
			{
				ValidationContext vc = new ValidationContext();

				vc.Repository = repository;
				vc.SessionStatus = rss;
				vc.Owner = owner;

				Trace(Verbose, "M4515-17: repository manifest resolver found " + psr.Manifests.Length + " record(s) ...", ObjectDebugFormatter.ToDebugString(psr), Log.GetStackTrace());

				foreach (PublicationManifestHeader ph in psr.Manifests)
				{
					// Headers are checked in order, and checking stops at the first one that
					// validates.
					if (await ValidateManifestHeader(vc, ph) is { } entry)
					{
						mentry = entry;
						break;
					}
				}

				// Results existed but none validated, so this warning is always logged, unlike the
				// verbose-only warning for an empty search.
				if (mentry is null)
					Warning(true, "W4515-18: repository " + repository.Location.Quote() + " manifest was not found.");
			}
			else
			{
				Warning(Verbose, "W4515-19: repository " + repository.Location.Quote() + " manifest unavailable.");
			}

			if (mentry is { })
				Collections.Trust.Register(mentry);

			return mentry;
		}

		/// <summary>
		/// Gathers every problem before throwing, so one AggregateException reports them all; a
		/// missing owner and a missing certificate yield two inner exceptions. The loaded
		/// certificate context is tagged with the repository it came from.
		/// </summary>
		private ISecurityContext CheckRepositoryStatus(IRepositoryLocator repository, RepositorySessionStatus rss)
		{
			ISecurityContext context;
			List<Exception> errors = new List<Exception>();

			if (rss.Owner is null)
				errors.Add(new DORLERIA.Exceptions.RepositoryConfigurationException("E4509-10: repository owner required."));

			if (rss.Certificate is null)
			{
				errors.Add(new DORLERIA.Exceptions.RepositoryConfigurationException("E4509-11: repository certificate required."));
				context = null;
			}
			else
			{
				using (MemoryStream ms = new MemoryStream(rss.Certificate))
					context = Certificates.LoadCertificate(ms);

				if (rss.Owner != context.UserName)
					errors.Add(new DORLERIA.Exceptions.RepositoryConfigurationException(
						"E4509-12: repository owner mismatch, expected " + rss.Owner.Quote() + " found " + context.UserName.Quote() + "."));

				context.SetAttribute("original-repository", repository);
			}

			if (0 < errors.Count)
				throw new AggregateException("E4735-17: repository " + repository.Location.Quote() + " status validation failed.", errors);

			return context!;
		}

		private async Task<IManifestEntry?> ValidateManifestHeader(ValidationContext vc, PublicationManifestHeader ph)
		{
			RepositorySessionStatus rss = vc.SessionStatus;
			IManifestEntry? result = null;
			ISecurityContext ownersc = vc.Owner;
			// The same cache path that GetSearchEntry builds from a content key.
			string[] spath = new string[] { "~", ph.ContentKey.ToBase32() };

			try
			{
				IManifestEntry mentry = await Cache.GetEntry(spath);
				IPublicationManifest? manifest = mentry.Manifest;
				Check(manifest is not null, "E4508-14: manifest unavailable.");

				// The manifest's Owner must be non-blank and must equal both the session owner and
				// the certificate's user name.
				string ownerqn = ValidateQualifiedName(manifest.GetPropertyText("Owner"))!;
				Check(ownerqn == rss.Owner, "E4508-06: repository manifest [Owner] mismatch.");
				Check(ownerqn == ownersc.UserName, "E4509-15: repository certificate mismatch.");
				Check(0 < ph.Signatures.Count, "E4509-16: signature required.");

				// Signatures are validated concurrently. Together with the count check, the two
				// checks below require every signature to be valid, so results [true, false] fail
				// with E4509-18.
				bool[] ss = await Task.WhenAll(ph.Signatures.Select(s => ValidateSignature(vc, ph, s)));
				Check(ss.Any(s => s), "E4509-17: at least one valid signature required.");
				Check(!ss.Any(s => !s), "E4509-18: invalid signature was not accepted.");

				result = mentry;
			}
			catch (Exception ex)
			{
				// Any failure, including a failed Check, is logged and becomes a null result
				// instead of ending the search.
				Warning(true, "W4509-13: repository manifest search-result validation error: " + ex.Message, ex);
			}

			return result;
		}

		private string ValidateQualifiedName(string argument)
		{
			Check(!string.IsNullOrWhiteSpace(argument), "E4509-14: qualified username required.");
			return argument;
		}

		/// <summary>
		/// Returns false instead of throwing on any failure. A signature by anyone but the owner
		/// fails. An Unvalidated signature is checked by the repository's publication service under
		/// the collection's default security. Otherwise only the Valid disposition counts.
		/// </summary>
		private async Task<bool> ValidateSignature(ValidationContext vc, PublicationManifestHeader ph, PublicationSignature signature)
		{
			bool result = false;

			try
			{
				Check(signature.UserName == vc.Owner.UserName, "E4510-36: owner mismatch.");

				if (SignatureDisposition.Unvalidated == signature.Disposition)
				{
					ISecurityContext actor = Collections.DefaultSecurity;
					vc.Repository.GetRepositoryService(out IPublicationService ps, actor);
					result = await ps.ValidateSignature(signature, CertificateResolver);
				}
				else
				{
					result = SignatureDisposition.Valid == signature.Disposition;
				}
			}
			catch (Exception ex)
			{
				Warning(true, "W4510-35: repository manifest signature validation error:", ex);
			}

			return result;
		}

		private class ValidationContext
		{
			public IRepositoryLocator Repository;
			public RepositorySessionStatus SessionStatus;
			public ISecurityContext Owner;
		}

		private readonly Lazy<ICertificateResolver> _certificateresolver;
	}
}
