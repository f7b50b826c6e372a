/*
 * Answers a READ command for a chat item by resolving the manifest entry at the logical path,
 * building a presentation model and its DAV object, and then branching on the command's Action to
 * one of many readers. Each reader adds typed records to the shared Context.Result, either
 * directly to result.Items or through AddResult. Several listings (messages, mounts, dashboard
 * buckets, comments, notifications) draw on services reached through Collections rather than on
 * the presentation model. The constructor must run first, because it casts the command and sets
 * the logical path that the readers later resolve through Path. Every exception is rethrown
 * unchanged, and the finally block traces the outcome when ShouldTrace allows it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using QUASADEX.Commands;
using QUASADEX.Commands.Database.Parameters;
using QUASADEX.Commands.Database.Results;
using Common;
using Communication.Interfaces;
using DORLERIA;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Dashboard;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Web.DAV;
using Applications.Chat.Data;
using Applications.Chat.Converters;
using Applications.Chat.Manifest;
using Applications.Chat.Manifest.Presentations;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using DORLERIA.Messages;
using DORLERIA.Notifications;


namespace Applications.Chat.Operations.Implementation
{
	internal class ChatReadOperation
		:
		Operation
	{
		/// <summary>
		/// Falls back to "default" when the command has no Action, which is the same case Execute
		/// routes to the full chat result.
		/// </summary>
		public override string ActionCode => Command.Action ?? "default";
		public override string CommandName => "READ";
		protected IDAVFileSystemBinding2 FS2 => Context.Server.FileSystem;
		public ChatReadCommand Command { get; }
		public ChatReadOperation(OperationContext context)
							: base(context)
		{
			// A direct cast, so building this operation with a context holding any other command
			// type throws InvalidCastException.
			Command = (ChatReadCommand) context.Command;
			SetLogicalPath(Command.LogicalPath);
		}
		/// <summary>
		/// Concatenating a null string adds nothing, so the action in parentheses and the quoted
		/// path appear only when each is set, e.g. a base string followed by " (manifest)".
		/// </summary>
		public override string ToDebugString()
		{
			return
				base.ToDebugString()
				+ (Command.Action is null ? null : " ("+Command.Action+")")
				+ (Command.LogicalPath is null ? null : " "+Command.LogicalPath.Quote());
		}
		public override async Task Execute()
		{
			// Holds the failure so the finally block can pass it to the trace, while the bare
			// throw still rethrows the original exception with its stack.
			Exception error = null;
			var result = Context.Result;
			try
			{
				var entry = await GetManifestEntry();
				var pmodel = PresentationFactory.GetModel(entry);
				var davo = pmodel.GetDAVObject(FS2);
				var cset = pmodel.ChangeSet;
				// The first change element stands for the item itself; an empty change set throws
				// before the switch, so every action fails when nothing exists at the path,
				// including listings that do not use the item.
				var stats = cset.Elements.FirstOrDefault();
				if(stats is null)
				{
					throw new System.IO.FileNotFoundException($"E4348-02: file not found.");
				}
				// A read is reported to the dashboard only when the cache entry carries a
				// manifest.
				if(pmodel.CacheEntry.Manifest != null)
				{
					ReportToDashboard(ItemUsageEvent.Read);
				}
				// The three labels below share the full chat result; "item-only" differs only in
				// passing itemonly=true, which skips building a change set of child elements.
				switch(Command.Action)
				{
					case null:
					case "default":
					case "chat-result":
					result.Items.Add(
						await ReadChatResult(stats, davo, pmodel, false));
					break;

					case "item-only":
					result.Items.Add(
						await ReadChatResult(stats, davo, pmodel, true));
					break;

					case "file-properties":
					result.Items.Add(ReadFileProperties(stats, davo));
					break;

					case "properties":
					// Passing null asks for the untyped properties, while the next action narrows
					// the request to PublicationProperties.
					AddResult(pmodel.Presentation.GetProperties(null));
					break;

					case "publication-properties":
					AddResult(pmodel.Presentation.GetProperties(typeof(PublicationProperties)));
					break;

					case "manifest":
					await ReadManifest();
					break;

					case "contact":
					// The contact is added only when the returned properties really are a
					// ContactRecord; otherwise the result gets no item and no error.
					var m = pmodel.Presentation.GetProperties(typeof(ContactRecord));
					if(m is ContactRecord contact)
					{
						result.Items.Add(contact);
					}
					break;

					case "collection-properties":
					result.Items.Add(ReadCollectionProperties(davo));
					break;

					case "conversation-status":
					result.Items.Add(
						await ReadConversationStatus(pmodel, davo));
					break;

					case "contact-listing":
					result.Items.Add(await ReadContactListing());
					break;

					case "identity-listing":
					await ReadIdentityListing();
					break;

					case "message-listing":
					await ReadMessageListing();
					break;

					case "message-view":
						// With a publication identifier the message is found through the message
						// store; without one the current presentation model is read as the
						// message.
						string pid = Command.PublicationIdentifier;
						if(pid != null)
						{
							await ReadMessageByPID(pid);
						}
						else
						{
							await ReadMessage(pmodel);
						}
					break;

					case "mount-table-listing":
					await MountTableListing();
					break;

					case "dashboard-settings":
					DashboardSettings();
					break;

					case "bucket-listing":
					// Both labels produce the same dashboard bucket listing.
					case "dashboard-listing":
					await DashboardListing();
					break;

					case "comment-listing":
					await CommentListing();
					break;

					case "notification-listing":
					await NotificationListing();
					break;

					default:
					// Action is non-null here, since the null case is handled above.
					throw new ArgumentException($"E4379-02: result format {Command.Action.Quote()} was not supported.");
				}
			}
			catch(Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				if(ShouldTrace(error))
				{
					// The trace records the rooted path; if Path is null, null is passed.
					TraceResult(Command, error, "M4345-07", Path?.ToRootedPath());
				}
			}
		}
		/// <summary>
		/// An empty path (the root) means the default contacts container; any other path is read as
		/// the contacts container itself.
		/// </summary>
		private async Task<object> ReadContactListing()
		{
			string[] path;
			if(Path.Length == 0)
			{
				path = ContactsPath;
			}
			else
			{
				path = Path;
			}
			var result = await ContactCollectionFactory.GetContacts(Collections, path, Command.Filtering);
			return result;
		}
		/// <summary>
		/// Lists the contacts whose UPN equals the user name of a certificate context holding a
		/// private key. A missing default container yields an empty ContactCollection, while a
		/// missing explicitly named container throws.
		/// </summary>
		private async Task ReadIdentityListing()
		{
			bool usedefault = Path.Length == 0;
			var contactspath = usedefault ? ContactsPath : Path;
			if(Collections.Exists(contactspath))
			{
				var ownernames =
					Server.Certificates.Contexts
					.Where(c => c.HasPrivateKey)
					.Select(c => c.UserName)
					.ToHashSet();
				var result = await ContactCollectionFactory.GetContacts(Collections, contactspath, null, r => ownernames.Contains(r.UPN));
				AddResult(result);
			}
			else
			{
				if(!usedefault)
				{
					throw new System.IO.FileNotFoundException($"E4978-08: contacts container {contactspath.ToRootedPath().Quote()} was not found.");
				}
				AddResult(new ContactCollection());
			}
		}
		/// <summary>
		/// For a contact, the conversation URI is built from the discriminator plus the current
		/// user and the contact's UPN, and both get write access in the ACL; for a publication, the
		/// manifest's collection URI is used and no ACL is set.
		/// </summary>
		private async Task<CollectionStatus> ReadConversationStatus(PresentationModel pmodel, IAONDAVObject davo)
		{
			string[] participants = null;
			string colluri;
			var mkind = pmodel.Template;
			var disc = Command.Discriminator;
			Log.Create(LogSeverity.pimp).WithHeader("[{0,-30}] R4498-14: TODO: determine collection status:", this).WithFormattedData(new { path=Path.ToRootedPath(), mkind, relpath=davo.RelativePath?.ToPath(), disc, iscol=davo.IsCollection, isexist=davo.IsExisting }).Submit();
			switch(pmodel.Presentation)
			{
				case ContactPresentation contact:
				participants = new[] { UserName, contact.UPN };
				colluri = BuildConversationURI(disc, participants);
				break;

				case PublicationPresentation publication:
				// A missing manifest gives a null URI, which then goes to the validator below.
				colluri = publication.Manifest?.CollectionURI;
				break;

				default:
				throw new NotSupportedException($"E4498-16: presentation [{pmodel.Presentation}] was not supported.");
			}
			if(!DORLERIA.Validation.CollectionUriValidator.IsValidCollectionURI(colluri))
			{
				throw new ArgumentException($"E4549-01: invalid or missing collection-uri.");
			}
			var result = await GetCollectionStatus(colluri);
			// The discriminator is copied onto the status so the caller sees which conversation
			// variant it belongs to.
			result.Discriminator = disc;
			if(participants != null)
			{
				result.ACL = new AccessControlCollection().WithParticipants("write", participants);
			}
			return result;
		}
		private string BuildConversationURI(string discriminator, string[] participants)
		{
			var result = PublicationOperations.BuildConversationURI(discriminator, participants);
			Trace(true, $"M4546-05: using default conversation-uri {result.Quote()} including {participants.Length} participants:", new { discriminator, participants }.ToDebugString());
			return result;
		}
		/// <summary>
		/// Adds two results in order: the presentation's properties first, then a
		/// ManifestCollection of its publications.
		/// </summary>
		private async Task ReadManifest()
		{
			var collections = Server.Collections.ManifestCache;
			var presentation = await PresentationFactory.GetPresentation(collections, Path);
			AddResult(presentation.Properties);
			var collection = new ManifestCollection();
			collection.Items = presentation.Publications.ToList();
			AddResult(collection);
		}
		private FileProperties ReadFileProperties(Change stats, IAONDAVObject davo)
		{
			var result = new FileProperties();
			result.URI = davo.Path.ToRootedPath();
			result.Author = stats.R.Author as string;
			result.CreationTime = stats.R.Incarnation.GetValueOrDefault();
			result.ChangeTime = stats.R.ChangeTime.GetValueOrDefault();
			result.ContentType = davo.ContentType;
			// The size fields are set only when the content is stream content with a known size;
			// otherwise they keep their defaults.
			if(stats.Content is IStreamContent sc	&&
				sc.FileSize is var sz				&&
				sz.HasValue)
			{
				result.FileSize = sz.GetValueOrDefault();
				result.FileSizeRID = ChatChangeSetConverter.ConvertFileSize(sz.GetValueOrDefault());
			}
			return result;
		}
		private async Task<ChatReadResult> ReadChatResult(Change stats, IAONDAVObject davo, PresentationModel pmodel, bool itemonly, bool withparticipants = true, bool withattachments = true)
		{
			var path = pmodel.Path;
			var pagination = Command.Pagination
						  ?? new RecordSetPaginationParameters();
			// With itemonly the converter receives a null change set instead of the item's child
			// elements.
			var cset = itemonly ? null :
							ChangeSetFactory.CreateChangeSet().WithElements(stats.Elements);
			// For a file at a non-empty path the base URI is its parent, e.g. path ["a","b","f"]
			// takes the first 2 segments and roots ["a","b"]; the Length check keeps the
			// subtraction at zero or more.
			var baseuri =
				stats.IsFile() && path.Length != 0
				? path.Take(checked(path.Length-1)).ToRootedPath()
				: path.ToRootedPath();
			// The converter is configured fully before conversion; pagination falls back to a
			// default parameter object when the command has none.
			var converter
				= new ChatChangeSetConverter()	.WithBaseURI(baseuri)
												.WithNavigationPath(path.ToPath())
												.WithPagination(pagination)
												.WithProjector(davo.Projector, davo.RelativePath)
												.WithCollectionURI(davo.CollectionURI)
												.WithRenderingTemplate(Command.RenderingTemplate)
												.WithFiltering(Command.Filtering)
												.WithPresentationModel(pmodel)
												.WithManifestCache(ManifestCache)
												.WithActor(Security);
			var listing = await converter.ConvertToListing(cset);
			if(withparticipants || Command.WantParticipants)
			{
				// Participants come from the cached manifest; a missing manifest or participant
				// list leaves the list null.
				listing.Participants =
					pmodel.CacheEntry.Manifest
						  ?.GetParticipantContacts()
						  ?.ToList();
			}
			await DecoratePathSegmentList(listing.Path);
			return listing;
		}
		private async Task<ChatReadResult> ReadMessage(Change stats, IAONDAVObject davo, PresentationModel pmodel)
		{
			var result = await ReadChatResult(stats, davo, pmodel, true);
			return result;
		}
		/// <summary>
		/// Resolves a message by its publication identifier: the content key, in base32, under "~"
		/// forms the path looked up in the manifest cache.
		/// </summary>
		private async Task ReadMessageByPID(string pid)
		{
			var m = await Collections.Messages.GetMessage(pid);
			if(m != null)
			{
				var spath = new[] { "~", m.ContentKey.ToBase32() };
				var mentry = await ManifestCache.GetEntry(spath);
				var pmodel = PresentationFactory.GetModel(mentry);
				await ReadMessage(pmodel);
			}
			else
			{
				throw new System.IO.FileNotFoundException($"E4625-10: message publication not found.");
			}
		}
		private async Task ReadMessage(PresentationModel pmodel)
		{
			var davo = pmodel.GetDAVObject(FS2);
			// pmodel.Self serves as the item's stats, so this path does not depend on a change set
			// being read.
			var result = await ReadChatResult(pmodel.Self, davo, pmodel, true);
			AddResult(result);
		}
		private Applications.Chat.Data.CollectionProperties ReadCollectionProperties(IAONDAVObject davo)
		{
			var result = new Applications.Chat.Data.CollectionProperties();
			// Storage details are filled only when the projector's IO is an DORLERIA4260Namespace.
			// Otherwise the properties stay empty.
			if(davo.Projector is { } rfsp	&&
				rfsp.IO is DORLERIA4260Namespace rns)
			{
				result.FileName = davo.Path.ToRootedPath();
				result.LocalCacheDirectory = RM.LocalCacheDirectory;
				result.ConnectionString = rns.ConnectionString;
				result.ContainerFile = rns.ContainerFile;
			}
			return result;
		}
		/// <summary>
		/// With pagination, a Top of 0 means 20, e.g. Skip 40 and Top 0 fetch from offset 40 with
		/// 20 items, and the added pagination result reports Skip 40, Top 20 and the store's total.
		/// </summary>
		private async Task ReadMessageListing()
		{
			RecordSetPaginationResult rpr = null;
			var p		= new MessageReadingParameters();
			var rpp		= Command.Pagination;
			if(rpp != null)
			{
				p.Offset		= rpp.Skip;
				p.Fetch			= rpp.Top == 0 ? 20 : rpp.Top;
				p.SortingKey	= rpp.SortingKey;
				p.Descending	= rpp.SortDescending;					
				rpr				= new RecordSetPaginationResult();
				rpr.Skip		= p.Offset;
				rpr.Top			= p.Fetch;
			}
			var rfp = Command.Filtering;
			if(rfp != null)
			{
				// Each filter keeps its property and takes its Condition as the value to match.
				p.Filters		= rfp.Filters.ConvertAll(ConvertMessageFilter);
			}
			var source = await Collections.Messages.Read(p);
			var result = new MessageCollection();
			result.Actions = ChatMenuFactory.GetActions(new[] { ChatCommandID.MessageSend, ChatCommandID.ChannelCreate, ChatCommandID.Refresh }).ToList();
			result.Messages = source.Messages.Select(MessageConverter.ConvertMessage).ToList();
			result.TotalCount = source.TotalCount;
			// The pagination result is added before the collection only when the command carried
			// pagination.
			if(rpr != null)
			{
				rpr.Total = result.TotalCount;
				AddResult(rpr);
			}
			AddResult(result);
		}
		private MessageReadingFilter ConvertMessageFilter(RecordSetFilterArgument argument)
		{
			var result = new MessageReadingFilter();
			result.Property = argument.Property;
			result.Value = argument.Condition;
			return result;
		}
		private async Task MountTableListing()
		{
			var result = new MountStatusCollection();
			var query = new MountTableQuery();
			// Without a mount manager among the collection services the listing throws
			// NotSupportedException.
			if(!Collections.TryGetService<DORLERIA.Interfaces.IMountManager>(out var ms))
			{
				throw new NotSupportedException($"E4940-10: mount-manager unavailable.");
			}
			var records = await ms.ReadMountRecords();
			result.Records = records.Select(ConvertMountRecord).ToList();
			result.Actions = ChatMenuFactory.GetActions(new[] { ChatCommandID.CollectionMount, ChatCommandID.Refresh }).ToList();
			// An empty pagination result is still added ahead of the records.
			var pagination = new RecordSetPaginationResult();
			AddResult(pagination);
			AddResult(result);
		}
		private MountStatusRecord ConvertMountRecord(MountTableRecord record)
		{
			var result = new MountStatusRecord
			{
				CollectionURI = record.CollectionURI,
				MountState = record.MountState.ToString(),
				MountMode = record.MountMode.ToString(),
				MountPath = record.MountPath?.TrimPrefix("/"),
				FirstMounted = record.FirstMounted,
				ManifestKind = record.ManifestKind,
				DisplayName = record.DisplayName,
				Description = record.Description,
			};
			result.Repositories = new RepositoryList();
			result.Repositories.Locations = record.Repositories.ToList();
			// Mounted records get ismounted and canview, NotMounted records get canmount, and any
			// other state gets none of these flags.
			var actions = new Applications.Chat.Data.ChatItemMenuFlags
			{
				ismounted = record.MountState == MountState.Mounted,
				canmount = record.MountState == MountState.NotMounted,
				canview = record.MountState == MountState.Mounted,
			};
			result.Actions = ChatMenuFactory.GetActions(actions).ToList();
			return result;
		}
		private void DashboardSettings()
		{
		}
		private async Task DashboardListing()
		{
			var cm = Collections;
			if (Dashboard == null)
			{
				throw new NotSupportedException($"E4940-11: dashboard-manager unavailable.");
			}
			var items = await Dashboard.Read();
			var result = new WorkspaceBucketCollection();
			// Buckets are created concurrently; Task.WhenAll returns results in input order, so
			// the list keeps the dashboard's order.
			result.Items =
				(await Task.WhenAll(
					items.Select(
						e => DashboardBucketFactory.CreateBucket(cm, e))))
				.ToList();
			AddResult(result);
		}
		private async Task CommentListing()
		{
			var colinfo = await GetContainingCollection();
			IPublicationManifest manifest;
			// Inside a collection (non-empty relative path) the item's own manifest is used; at
			// the collection root the collection's manifest is used.
			if(colinfo.RelativePath.Length != 0)
			{
				var entry = await Manifest;
				manifest = entry.Manifest;
			}
			else
			{
				manifest = colinfo.Manifest;
			}
			if (manifest == null)
			{
				throw new System.IO.FileNotFoundException($"E4625-11: publication manifest not found.");
			}
			Collections.GetService<IPostingManager>(out var postman);
			// Postings are read with the containing collection's repositories, or null when that
			// collection has no manifest.
			var postings = await postman.ReadPostings(manifest, Security, colinfo.Manifest?.Repositories);
			var result = new PostingCollection();
			result.Items = postings.Select(ConvertPosting).ToList();
			AddResult(result);
		}
		private PostingRecord ConvertPosting(PostingResult argument)
		{
			// Only the workspace URI is carried over from each posting.
			var result = new Data.PostingRecord();
			result.WorkspaceURI = argument.WorkspaceURI;
			return result;
		}
		private async Task NotificationListing()
		{
			var result = new NotificationCollection();
			// Only notifications whose Status is "Unseen" are requested.
			var filters = new Dictionary<string, string>();
			// A missing notification store throws ApplicationException before any reading.
			if(!Collections.TryGetService<DORLERIA.Notifications.INotificationStore>(out var store))
			{
				throw new System.ApplicationException($"E5094-01: notification store unavailable.");
			}
			filters.Add("Status", "Unseen");
			result.Indications =
				(await store.ReadNotifications(filters))
							.Select(ConvertNotification)
							.ToList();
			SetShouldTrace();
			AddResult(result);
		}
	}
}
