/*
 * Creates, finds and recalls postings, which are publications that comment on another publication.
 * SendPosting gathers repositories from a manifest plus extra names, checks the actor, builds a
 * Posting manifest that references the commented-on publication and carries a SHA-256 keyword of
 * its identifier, then publishes it and saves the manifest when the builder allows. ReadPostings
 * searches repositories with a SHA-256 anchor of a manifest's identifier, loads each hit from the
 * collection manager's manifest cache and keeps only Posting entries. RecallPosting queries the
 * publications behind a manifest and recalls them. All three methods fall back to the collection's
 * default security context when no actor is given, and that context must hold a private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;

using Common;

using DORLERIA.Exceptions;
using DORLERIA.Messages;
using DORLERIA.Streams;
using DORLERIA.Security;
using DORLERIA.Publications;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Interfaces;
using DORLERIA.Extensions;
using DORLERIA.Changes;
using Security.Context;
using DORLERIA.Repositories;

namespace DORLERIA.Shell
{
	internal class DORLERIAPostingManager : Common.Stateful.StatefulObject, IPostingManager
	{
		#region Managers

		public ICollectionManager Collections { get; }

		#endregion

		public DORLERIAPostingManager(ICollectionManager collections)
		{
			// SendPosting also casts this manager to System.IServiceProvider, so an instance that
			// does not implement it fails there with an InvalidCastException.
			this.Collections = collections ?? throw new System.ArgumentNullException(nameof(collections));
		}

		/// <summary>
		/// Constant false, so the search traces in ReadPostings are passed a disabled flag.
		/// </summary>
		private bool Verbose => false;

		public async Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext actor = null, PostingParameters parameters = null, IEnumerable<string> additionalrepositories = null)
		{
			RepositoryLocatorList repositories = this.GetRepositories(manifest, additionalrepositories);

			// This check runs before the actor is validated, so a manifest with no repositories
			// fails here even when the actor is missing.
			if (repositories.Any() != true)///checks for empty repos
			{
				Warning(true, "E5106-10: posting repository required:", manifest.ToDebugString());

				throw new RepositoryRequiredException("E5106-10: posting repository required.");
			}

			// The manifest's own identifier becomes the publication being commented on, and its
			// participants become the posting's sharing group.
			return await SendPosting(manifest.PublicationIdentifier, repositories, cset, actor, manifest.Participants, parameters);
		}

		public async Task<PostingResult> SendPosting(string commenton, IEnumerable<IRepositoryLocator> repositories, ChangeSet cset, ISecurityContext actor = null, IEnumerable<SharingParticipant> participants = null, PostingParameters parameters = null)
		{
			PostingResult result = new PostingResult();
			///- This keeps timestamp uniqueness precise for all time.
			System.DateTime ts = UniqueTimeSource.GetUniqueTime();

			// Replacing null with defaults lets DisplayName and ContextPublicationIdentifier be
			// read below without null checks.
			parameters = parameters ?? new PostingParameters();

			actor = ValidateActor(actor);

			// Direct callers of this overload bypass GetRepositories, so the empty check is
			// repeated here.
			if (repositories.Any() != true)/// checks for empty repos
			{
				throw new RepositoryRequiredException("E5106-11: posting repository required.");
			}

			///--> manifest, for incoming details
			IPublicationManifest givenmanifest = this.ReadGivenManifest(cset);


			List<PublicationReference> references = new List<PublicationReference>();
			// For example, with commenton "A" and context "B" the posting gets CommentOn A and
			// CommentContext B. A null context, or one equal to "A", leaves only CommentOn A.
			references.Add(new PublicationReference { PublicationIdentifier = commenton, Relation = "CommentOn" });

			string refpubid = parameters.ContextPublicationIdentifier;
			if (refpubid != null && refpubid != commenton)
			{
				references.Add(new PublicationReference { PublicationIdentifier = refpubid, Relation = "CommentContext" });
			}
			///<--

			DORLERIAManifestBuilder builder = new DORLERIAManifestBuilder()
				.WithRepositories(repositories)
				.WithChangeSet(cset);

			builder.Author = actor;
			builder.Kind = ManifestKind.Posting;
			builder.DisplayName = parameters.DisplayName;
			// The posting receives a newly created identifier of its own, distinct from commenton.
			builder.PublicationIdentifier = Publications.PublicationOperations.CreatePublicationIdentifier(builder.Kind);
			builder.References = references;
			builder.Sharing = new SharingGroup().WithParticipants(participants);
			// The keyword is a hash of the commented-on identifier, not of the posting, so all
			// postings on one publication share it.
			builder.SetKeyword(Common.StringExtensions.ToSHA256(commenton));


			// Runs after the defaults above, so a PostingPermissions value from an embedded
			// manifest overrides anything already set on the builder.
			CopyPropertiesFromGivenManifest(builder, givenmanifest);

			Trace(true, LogSeverity.highlight, "M4973-11: posting manager publish:", builder.ToDebugString());

			///--> publish
			IPublicationManager pubman;
			((System.IServiceProvider)this.Collections).TryGetService<IPublicationManager>(out pubman);

			// pubman is passed as returned by TryGetService, whatever that call produced.
			result.PublicationResults = await DORLERIAPublisher.Publish(builder, actor: actor, publications: pubman);
			///<-- publish

			if (builder.CanManifestBeSaved)
			{
				Trace(true, "M5107-14: DORLERIA posting capture to " + builder.WorkingDirectory.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":", builder.ManifestToCapture.ToDebugString());

				if (builder.Save() == true)
				{
				}
			}
			else
			{
				Warning(true, "W5107-13: posting manifest was not saved.");
			}

			return result;
		}

		private void CopyPropertiesFromGivenManifest(DORLERIAManifestBuilder builder, IPublicationManifest givenmanifest)
		{
			// Only PostingPermissions is carried over; other properties of the embedded manifest
			// are ignored.
			string[] properties = new string[] { "PostingPermissions" };/// for now, only reflect properties available in the protocol at the team and repository level when posting

			if (givenmanifest != null)
			{
				foreach (var property in properties)
				{
					var pvalue = givenmanifest.GetPropertyText(property);

					if (pvalue != null)
					{
						builder.SetPropertyText(property, pvalue);
					}
				}
			}
		}

		private IPublicationManifest ReadGivenManifest(DORLERIA.Changes.ChangeSet cset)
		{
			IPublicationManifest givenmanifest = null;

			// The embedded manifest is looked up as the change named manifest.xml. A missing
			// change, or content that is not stream content, yields null.
			var thischange = cset.ExtractChange("manifest.xml");

			if (thischange != null)
			{
				if (thischange.Content is DORLERIA.IStreamContent streamcontent)
				{
					// The stream is disposed once the XML manifest has been read.
					using (var thisstream = DORLERIAStreamFactory.OpenFile(streamcontent, null))
					{
						givenmanifest = Manifest.XmlManifestFactory.Read(thisstream);
					}
				}
			}
			return givenmanifest;
		}

		public async Task<PostingResult[]> ReadPostings(IPublicationManifest manifest, ISecurityContext actor = null, IEnumerable<string> additionalrepositories = null)
		{
			RepositoryLocatorList repositories = this.GetRepositories(manifest, additionalrepositories);

			actor = ValidateActor(actor);

			SimpleRepositoryAccessContext rac = new SimpleRepositoryAccessContext(actor);
			byte[] anchor = manifest.PublicationIdentifier.ToSHA256();
			Trace(this.Verbose, $"M4973-03: posting search {repositories.Count} repositories for {(anchor).To20String()}  ...");

			var sresult = await new SearchTask(rac)
				.WithAnchor(anchor)
				.WithRepositories(repositories)
				.Start();

			// Each search hit is resolved concurrently from the cache by its content key, and
			// Task.WhenAll returns the entries in the same order as the hits.
			IManifestEntry[] mentries = await Task.WhenAll(sresult.Manifests.Select(async (m) => await this.Collections.ManifestCache.GetSearchEntry(m.ContentKey)));

			// Each entry converts to zero or one posting, so the result can be shorter than
			// mentries.
			var result = mentries
				.SelectMany(ConvertToPostingResult)
				.ToArray();

			Trace(this.Verbose, $"M4973-03: posting search found {mentries.Length} search results corresponding to {result.Length} postings ...");

			return result;
		}

		public async Task<PostingResult> RecallPosting(IPublicationManifest manifest, ISecurityContext actor = null)
		{
			PostingResult result = new PostingResult();

			actor = ValidateActor(actor);

			IPublicationSource source = new ManifestPublicationSource(manifest, actor);

			// The publications found for the manifest are recalled in a second step under the same
			// actor.
			var tobedetached = await DORLERIAPublisher.Query(source);
			result.PublicationResults = await DORLERIAPublisher.Recall(tobedetached, actor);

			return result;
		}

		#region internal

		private ISecurityContext ValidateActor(ISecurityContext actor)
		{
			// An explicit actor always wins; the default context is used only when none is passed.
			actor = actor ?? Collections.DefaultSecurity;

			if (actor == null)
			{
				throw new System.ArgumentException("E5107-02: actor security-context required.");
			}

			if (!actor.HasPrivateKey)
			{
				throw new System.ArgumentException("E5107-03: actor private-key access required.");
			}

			return actor;
		}

		private RepositoryLocatorList GetRepositories(IPublicationManifest manifest, IEnumerable<string> additionalrepositories = null)
		{
			RepositoryLocatorList repositories = new RepositoryLocatorList(true);

			// Manifest repositories come first, followed by any caller-named repositories, each
			// resolved through RepositoryManager.Lookup.
			repositories.AddRange(manifest.Repositories.Select(r => RepositoryManager.Lookup(r)));

			///--> add caller specified repositories
			if (additionalrepositories != null)
			{
				repositories.AddRange(additionalrepositories.Select(r => RepositoryManager.Lookup(r)));
			}
			///<--

			return repositories;
		}

		private IEnumerable<PostingResult> ConvertToPostingResult(IManifestEntry entry)
		{
			// An entry whose Manifest is null, or whose template is not Posting, falls to default
			// and yields nothing.
			switch (entry.Manifest?.Template)
			{
				case ManifestKind.Posting:
					{
						var result = new PostingResult();

						// Only the workspace path is filled in; PublicationResults stays unset for
						// search results.
						result.WorkspaceURI = entry.Path.ToRootedPath();

						yield return result;
					}
					break;
				default:
					yield break;
			}
		}

		#endregion

	}
}
