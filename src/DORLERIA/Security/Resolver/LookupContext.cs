/*
 * Resolves a user's certificate (security context) and its manifest entry by moving a state
 * machine through lookup sources in turn: the local inventory, the local certificates, a contact
 * manager, a domain step, then remote repositories. Search queues a SearchEvent; the first one
 * starts the Inventory state and parks its task in a waiter queue. Entering each searching state
 * runs one lookup, and each lookup answers by queueing a ReportContextEvent. ProcessReportContext
 * merges that answer into the shared _security and _mentry fields and picks the next state.
 * Entering Resolved or NotFound completes every parked search with one CertificateLookupResult
 * built from those fields and from the journaled messages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security.Data;
using DORLERIA.Streams;

using Common;
using Common.Collections;
using Common.Stateful;

using Security.Context;

namespace DORLERIA.Security.Resolver
{
    internal class LookupContext : StatefulObject
	{
		#region ctor
		/// <summary>
		/// The Affected locator, when given, is seeded into SearchRepositories so the repository
		/// step searches it ahead of any preference or default repository.
		/// </summary>
		public LookupContext(ICollectionManager collections, string username, CertificateLookupParameters clp)
		{
			UserName = username;
			Collections = collections;
			Parameters = clp ?? new CertificateLookupParameters();
			SearchRepositories = new OrderedSet<IRepositoryLocator>();
			_id = ObjectNumberFactory.GetNextID();
			_searchwaiters = new WaitableEventQueue<SearchEvent>();
			_messages = new List<ILogMessageTemplate>();
			var afx = Parameters.Affected;
			if (afx != null)
				SearchRepositories.Add(afx);
			AddHandler<SearchEvent>(ProcessSearch);
			AddHandler<ReportContextEvent>(ProcessReportContext);
			AddHandler<JournalEvent>(ProcessJournal);
			Trace(Verbose, "M5043-10: ctor " + username.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
		}

		/// <summary>
		/// Both trace switches are read on each access, so changing the trace flags takes effect
		/// while a lookup is running.
		/// </summary>
		protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverTraceFlag));
		protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateResolverEventsTraceFlag));

		private ICollectionManager Collections { get; }
		private readonly int _id;
		/// <summary>
		/// Holds every SearchEvent that arrived before a completed state was reached; they are all
		/// completed together in CompleteWaiters.
		/// </summary>
		private readonly WaitableEventQueue<SearchEvent> _searchwaiters;
		/// <summary>
		/// Warnings and errors journaled by the lookups; on NotFound each message above object2
		/// severity becomes one inner exception of the result's error.
		/// </summary>
		private readonly List<ILogMessageTemplate> _messages;
		/// <summary>
		/// Each of the two fields keeps the first non-null value reported, so a later source cannot
		/// replace a credential or entry found earlier.
		/// </summary>
		private ISecurityContext _security;
		private IManifestEntry _mentry;
		#endregion

		#region accessors

		public CertificateLookupParameters Parameters { get; }
		public OrderedSet<IRepositoryLocator> SearchRepositories { get; }
		public string UserName { get; }

		#endregion

		#region classes
        private abstract class SearchingState : StatefulObject.StateBase
		{
			protected SearchingState() { }
		}
        private abstract class CompletedState : StatefulObject.StateBase
		{
			protected CompletedState() { }
		}
        private class Inventory : SearchingState { }
        private class Certificates : SearchingState { }
        private class ContactManager : SearchingState { }
        private class Domain : SearchingState { }
        private class Repositories : SearchingState { }
        private class Resolved : CompletedState { }
        private class NotFound : CompletedState { }
        private class SearchEvent : StatefulObject.WaitableEventTaskBase<CertificateLookupResult> { }
        private class ReportContextEvent : StatefulObject.EventBase
		{
			public ISecurityContext Credential { get; }
			public IManifestEntry ManifestEntry { get; }
			public Exception Error { get; }
			public ReportContextEvent() { }
			public ReportContextEvent(Exception error)
			{
				Error = error;
			}
			public ReportContextEvent(ISecurityContext security, IManifestEntry mentry)
			{
				Credential = security;
				ManifestEntry = mentry;
			}
			/// <summary>
			/// A null contact leaves both properties null, which the state machine reads as
			/// "nothing found here".
			/// </summary>
			public ReportContextEvent(IContactReference contact)
			{
				if (contact != null)
				{
					Credential = contact.Credential;
					ManifestEntry = contact.ManifestEntry;
				}
			}

			public override string ToString() => GetType().Name + "(" + Credential?.UserName + "," + ManifestEntry?.Path?.ToRootedPath()+")";
		}
        private class JournalEvent : StatefulObject.EventBase
		{
			public ILogMessageTemplate Message { get; }
			public JournalEvent(ILogMessageTemplate message)
			{
				Message = message;
			}
		}
		#endregion
		#region implementation

		/// <summary>
		/// Method checks the condition to be <code>true</code> and throws <see cref="ApplicationException"/> when condition is <code>false</code>.
		/// </summary>
		/// <param name="condition">Must be <code>true</code> to continue normal operation or <code>false</code> to throw <see cref="ApplicationException"/>.</param>
		/// <param name="message">Optional custom message to use at <see cref="ApplicationException"/>.</param>
		/// <exception cref="ApplicationException"/>
		protected void Check(bool condition, string message = null)
		{
			if(!condition)
				throw new ApplicationException(message ?? "E4510-17: certificate resolver check.");
		}
		public override string ToString() => GetType().Name + "(" + _id + ")";
		protected void Journal(LogSeverity severity, string message, params object[] data)
		{
			QueueEvent(new JournalEvent(Log.Create(severity).WithHeader(message).WithData(data)));
		}
		/// <summary>
		/// Each searching state starts exactly one lookup on entry, and that lookup always queues a
		/// ReportContextEvent, which drives the next transition.
		/// </summary>
		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);
			switch (State)
			{
				case Inventory _:
					LookupInventory();
					break;
				case Certificates _:
					LookupCertificates();
					break;
				case ContactManager _:
					LookupContactManager();
					break;
				case Domain _:
					// The domain step does no lookup of its own; the empty report simply moves the
					// machine on.
					QueueEvent(new ReportContextEvent());
					break;
				case Repositories _:
					LookupSearchRepositories();
					break;
				case CompletedState cs:
					CompleteWaiters(cs);
					break;
			}
		}

		private void CompleteWaiters(CompletedState completed)
		{
			// Every waiter receives the result of the same completed state, so concurrent searches
			// see identical results.
			_searchwaiters.Complete(null, (e) => e.Result = GetResult(completed));
		}

		private void ProcessSearch(SearchEvent e)
		{
			// qw records whether the event was parked; only events that were not parked are
			// completed here, with null on success or with the caught exception.
			bool qw = false;
			Exception error = null;
			try
			{
				switch (State)
				{
					case Initial _:
						SetState(new Inventory());
						qw = _searchwaiters.Enqueue(e);
						break;
					case SearchingState _:
						qw = _searchwaiters.Enqueue(e);
						break;
					// Once completed, a later search is answered at once from the stored fields
					// without searching again.
					case CompletedState cs:
						e.Result = GetResult(cs);
						break;
					default:
						throw new InvalidOperationException("E5001-21: can not search in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception x)
			{
				error = x;
			}
			if (!qw)
				e.Complete(error);
		}
		/// <summary>
		/// The error carried by a ReportContextEvent is not read here; an error report has no
		/// credential or entry, so it advances the machine like an empty one.
		/// </summary>
		private void ProcessReportContext(ReportContextEvent e)
		{
			switch (State)
			{
				case SearchingState _:
					_security = _security ?? e.Credential;
					_mentry = _mentry ?? e.ManifestEntry;
					if(_mentry != null && _security != null)
					{
						Trace(Verbose, "M5001-27: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " resolved in state [" + State?.ToString() + "].");
						SetState(new Resolved());
					}
					else
					if (_security == null)
					{
						// With no credential yet, the sources are tried in order, and anything
						// after Domain (that is, Repositories) ends in NotFound.
						switch (State)
						{
							case Inventory _:
								SetState(new Certificates());
								break;
							case Certificates _:
								SetState(new ContactManager());
								break;
							case ContactManager _:
								SetState(new Domain());
								break;
							case Domain _:
								SetState(new Repositories());
								break;
							default:
								SetState(new NotFound());
								break;
						}
					}
					else
					if(_mentry == null)
					{
						// A credential without a manifest entry gets one more chance only when it
						// came from the local certificates. Example: the inventory misses,
						// certificates return a context, so the state moves to Repositories; a
						// manifest found there sets _mentry, and the state becomes Resolved. A
						// contact manager that returns a credential but no entry leads straight to
						// NotFound.
						switch (State)
						{
							case Certificates _:
								SetState(new Repositories());
								break;
							default:
								SetState(new NotFound());
								break;
						}
					}
					break;
				default:
					ReportUnhandledEvent(e);
					break;
			}
		}
		private void ProcessJournal(JournalEvent e)
		{
			_messages.Add(e.Message);
		}
		public Task<CertificateLookupResult> Search()
		{
			return QueueEvent(new SearchEvent()).Task;
		}
		/// <summary>
		/// A missing inventory entry is journaled as a warning and reported as empty, while other
		/// failures, including the username check below, are journaled as errors and reported with
		/// the exception.
		/// </summary>
		private async void LookupInventory()
		{
			try
			{
				var mentry = await Collections.ManifestCache.GetContactEntry(UserName);
				var credential = await LoadCertificate(mentry);
				Check(credential.UserName == UserName, "E4510-21: certificate username mismatch.");
				QueueEvent(new ReportContextEvent(credential, mentry));
			}
			catch (FileNotFoundException)
			{
				Journal(LogSeverity.warning, "W5001-26: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found in inventory.");
				QueueEvent(new ReportContextEvent());
			}
			catch (Exception x)
			{
				Journal(LogSeverity.error, "E4510-16: certificate inventory lookup error [" + x.GetType().Name + "]: " + x.Message, x);
				QueueEvent(new ReportContextEvent(x));
			}
		}
		private async void LookupCertificates()
		{
			try
			{
				var ctx = await Collections.Certificates.LookupContextAsync(UserName);
				if(ctx == null)
				{
					Journal(LogSeverity.warning, "M5001-25: not found in local certificates.");
				}
				// A null context is reported unchanged, which advances the machine to the
				// contact-manager step.
				QueueEvent(new ReportContextEvent(ctx, null));
			}
			catch (Exception x)
			{
				QueueEvent(new ReportContextEvent(x));
			}
		}
		private void LookupContactManager()
		{
			// When no contact manager service is registered, an empty report is queued so the
			// machine still advances.
			IContactReference lookup = null;
			if (Collections.TryGetService<IContactManager>(out var cmgr))
			{
				Trace(Verbose, "R4997-14: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " resolving at contacts-manager ...");
				lookup = cmgr.Lookup(UserName);
			}
			QueueEvent(new ReportContextEvent(lookup));
		}
		/// <summary>
		/// Repositories are tried in order until one yields a credential and entry; a failing
		/// repository is only warned about, and the loop moves on to the next.
		/// </summary>
		private async void LookupSearchRepositories()
		{
			ReportContextEvent result = null;
			IRepositoryLocator[] repositories;
			try
			{
				repositories = await GetSearchRepositories();
			}
			catch (Exception x)
			{
				Journal(LogSeverity.error, "search repositories lookup error [" + x.GetType().Name + "]: " + x.Message, x);
				QueueEvent(new ReportContextEvent(x));
				return;
			}
			foreach (var r in repositories)
			{
				try
				{
					result = await LookupRepository(r);
					if (result != null)
						break;
				}
				catch (Exception x)
				{
					Warning(true, "W5006-02: repository " + r.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " search request unsuccessful:", x);
					// no throw here.
				}
			}
			if (result == null)
			{
				Journal(LogSeverity.warning, "W4512-18: manifest not found" + (repositories.Length == 0 ? ", no repositories available" : " in repositories " + repositories.Select(r => r.Location).ToSeparatorList()) + ".");
			}
			// When nothing was found, an empty report is still queued so the machine can reach
			// NotFound and release the waiters.
			result = result ?? new ReportContextEvent();
			QueueEvent(result);
		}
		/// <summary>
		/// Builds the candidate list in priority order: the original-repository attribute of a
		/// credential found earlier, then SearchRepositories, then either the preference service's
		/// list or, without that service, the collection's default repository.
		/// </summary>
		private async Task<IRepositoryLocator[]> GetSearchRepositories()
		{
			OrderedSet<IRepositoryLocator> result = new OrderedSet<IRepositoryLocator>();
			bool istrustedname = NameValidation.IsQualifiedName(UserName);
			var fromattribute = _security?.GetAttribute("original-repository") as IRepositoryLocator;
			if (fromattribute != null)
				result.Add(fromattribute);
			result.AddRange(SearchRepositories);
			var rpm = Collections.TryGetService<IRepositoryPreferences>();
			if (rpm != null)
				result.AddRange(await rpm.GetSearchRepositories());
			else
			{
				var defaultrepository = Collections?.DefaultRepository;
				if (defaultrepository != null)
					result.Add(defaultrepository);
			}
			return result.ToArray();
		}
		private async Task<ReportContextEvent> LookupRepository(IRepositoryLocator repository)
		{
			ISecurityContext found = null;
			ReportContextEvent result = null;
			IManifestEntry mentry = null;
			// The search runs as Parameters.Security when it is set, otherwise as the collection's
			// default security, and it uses the SHA-256 of the username as its only anchor.
			var actor = Parameters.Security ?? Collections?.DefaultSecurity;
			var anchors = new[] { UserName.ToSHA256() };
			Trace(Verbose, "M4516-20: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " search " + anchors.Select(a => a.To20String()).ToSeparatorList());
			var search = new SearchTask(repository, actor).WithAnchors(anchors);
			var searchresult = await search.Start();
			Trace(Verbose, "M4510-24: found " + searchresult.Manifests.Length + " manifest(s) at " + repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...");
			foreach (var ph in searchresult.Manifests)
			{
				mentry = await Collections.ManifestCache.GetSearchEntry(ph.ContentKey);
				var manifest = mentry.Manifest;
				if (manifest != null)
				{
					// Only user-manifest templates are considered; other manifests are skipped.
					if (manifest.Template == ManifestKind.UserManifest)
					{
						found = await TryAcceptUserManifest(UserName, ph, mentry, repository);
						if (found != null)
						{
							Trace(Verbose, "M4512-18: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " certificate [" + found.ToString() + "] accepted.");
							break;
						}
					}
				}
			}
			// The loop breaks right after acceptance, so mentry here is the entry that produced
			// found; without an acceptance the result stays null.
			if (found != null && mentry != null)
				result = new ReportContextEvent(found, mentry);
			return result;
		}
		/// <summary>
		/// Security and ManifestEntry are copied in both outcomes, so a NotFound result can still
		/// carry a partial match.
		/// </summary>
		private CertificateLookupResult GetResult(CompletedState completed)
		{
			List<Exception> e;
			bool isnotfound = completed is NotFound;
			var result = new CertificateLookupResult();
			result.Security = _security;
			result.ManifestEntry = _mentry;
			if (isnotfound)
			{
				e = _messages.SelectMany(GetMessageExceptions).ToList();
				Exception a = new CertificateUnresolvedException("E5001-24: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " certificate unresolved.");
				// The unresolved exception is inserted first, ahead of the exceptions made from
				// journal messages, inside the AggregateException.
				e.Insert(0, a);
				result.Error = new AggregateException(e);
			}
			// NotFound is always traced, and at the more visible severity; a resolved lookup is
			// traced only when verbose tracing is on.
			LogSeverity severity = isnotfound ? LogSeverity.debug2 : LogSeverity.debug5;
			Trace(Verbose || isnotfound, severity, "M5104-10: user " + UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " lookup " + completed + ".", result.Error);
			return result;
		}
		private IEnumerable<Exception> GetMessageExceptions(ILogMessageTemplate template)
		{
			if (template.Severity > LogSeverity.object2)
				yield return new ApplicationException(template.Header);
		}
		private async Task<ISecurityContext> LoadCertificate(IManifestEntry entry, IRepositoryLocator repository = null)
		{
			return await DORLERIACertificateLoader.LoadCertificate(Collections, entry, repository);
		}
		/// <summary>
		/// Loads through the contact manager when one is registered, otherwise straight from the
		/// entry. Any failure, a null context or a username mismatch is warned about and returns
		/// null, so the caller moves on to the next manifest.
		/// </summary>
		private async Task<ISecurityContext> TryAcceptUserManifest(string username, PublicationManifestHeader ph, IManifestEntry mentry, IRepositoryLocator repository)
		{
			ISecurityContext result = null;
			try
			{
                if (Collections.TryGetService<IContactManager>(out var contactmanager))
                {
                    result = await contactmanager.Add(mentry, false);
                }
                else
				{
                    result = await LoadCertificate(mentry, repository);
                }
				Check(result != null, "E4514-15: certificate " + username.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " loading unsuccessful.");
				Check(result.UserName == username, "E4512-22: username mismatch.");
			}
			catch (Exception x)
			{
				Warning(true, "W4512-17: certificate " + username.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " from manifest-entry failed.", x);
				result = null;
			}
			return result;
		}
		#endregion
	}
}
