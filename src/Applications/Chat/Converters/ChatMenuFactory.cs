/*
 * Turns a presentation's state into a list of chat menu command IDs for a context menu.
 * GetItemMenuFlags reads the presentation, its manifest entry and an optional Change into a
 * ChatItemMenuFlags value, which an optional filter may rewrite. The flag-driven GetActions tests
 * every entry of a lazily built table, where each command ID has a flag predicate and a priority
 * group. It then orders the matches by group priority, with Separator between groups.
 * GetActions4976 picks IDs through hand-written flag branches instead, and every path ends in
 * CreateActionCommandIDList, which yields one ActionCommandIDList whose SList holds the IDs as
 * text.
 */
using Applications.Chat.Data;
using Applications.Chat.Manifest.Presentations;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Common;
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Converters
{
    public class ChatMenuFactory
    {
        /// <summary>
        /// Ordering bucket for menu commands. Grouping compares instances by reference, so two
        /// instances with the same Priority still form separate groups.
        /// </summary>
        private class MenuGroup
        {
            /// <summary>
            /// Lower values sort earlier in the menu. Groups with equal values keep the order in
            /// which they first appear among the matched commands.
            /// </summary>
            public int Priority { get; }

            public MenuGroup(int priority)
            {
                Priority = priority;
            }
        }

        /// <summary>
        /// Pairs one command ID with the predicate that decides whether it appears for a given set
        /// of flags, and with the group that fixes its position.
        /// </summary>
        private class MenuCommand
        {
            public ChatCommandID
                CommandID { get; }

            public Func<ChatItemMenuFlags, bool>
                Condition { get; }

            public
            MenuGroup Group { get; private set; }

            /// <summary>
            /// Starts in DefaultGroup. WithGroup replaces the group and returns the same instance,
            /// so construction and grouping fit in one expression.
            /// </summary>
            public MenuCommand(ChatCommandID id, Func<ChatItemMenuFlags, bool> condition)
            {
                CommandID = id;
                Condition = condition;
                Group = DefaultGroup;
            }

            public MenuCommand WithGroup(MenuGroup group)
            {
                Group = group;
                return this;
            }
        }

        /// <summary>
        /// Priorities set the menu order, from 1 first to 99 last. CreateGroup and ListingGroup
        /// share 40 but stay distinct groups with a separator between them.
        /// </summary>
        static readonly MenuGroup FirstGroup = new MenuGroup(1);
        static readonly MenuGroup CreateGroup = new MenuGroup(40);
        static readonly MenuGroup ListingGroup = new MenuGroup(40);
        static readonly MenuGroup DefaultGroup = new MenuGroup(50);
        static readonly MenuGroup MiscellaneousGroup = new MenuGroup(60);
        static readonly MenuGroup DeleteGroup = new MenuGroup(90);
        static readonly MenuGroup LastGroup = new MenuGroup(99);

        /// <summary>
        /// The command table is built on first access to Descriptors and then reused. With the
        /// default Lazy mode the builder runs at most once, even across threads.
        /// </summary>
        static readonly Lazy<IReadOnlyDictionary<ChatCommandID, MenuCommand>>
            _descriptors = new Lazy<IReadOnlyDictionary<ChatCommandID, MenuCommand>>(ValidateDescriptors);

        static IReadOnlyDictionary<ChatCommandID, MenuCommand>
            Descriptors => _descriptors.Value;

        /// <summary>
        /// Walks every ChatCommandID value and registers a descriptor only for IDs whose case calls
        /// AddCommand. IDs that end at a bare break or the default case, Separator included, get
        /// none, so the flag-driven GetActions never returns them. Dictionary.Add would throw if an
        /// ID were registered twice.
        /// </summary>
        private static IReadOnlyDictionary<ChatCommandID, MenuCommand> ValidateDescriptors()
        {
            var result = new Dictionary<ChatCommandID, MenuCommand>();

            foreach (ChatCommandID id in Enum.GetValues(typeof(ChatCommandID)))
            {
                switch (id)
                {
                    case ChatCommandID.Unspecified: break;
                    case ChatCommandID.Separator:
                        break;
                    case ChatCommandID.MountTableListing:
                        AddCommand(result, id, f => f.isworkspace, FirstGroup);
                        break;
                    case ChatCommandID.Logout:
                        AddCommand(result, id, f => f.isworkspace, LastGroup);
                        break;
                    case ChatCommandID.ItemDelete:
                        AddCommand(result, id, f => f.candelete, DeleteGroup);
                        break;
                    case ChatCommandID.ItemView:
                        // ItemView shows for child items that are neither voucher transactions nor
                        // accounts, or whenever canview is set, whatever the other flags are.
                        AddCommand(result, id, f => (f.ischild && !f.isvouchertransaction && !f.isaccount) || f.canview, FirstGroup);
                        break;
                    case ChatCommandID.ItemMove:
                        break;
                    case ChatCommandID.ItemCopy:
                        break;
                    case ChatCommandID.ItemProperties:
                        AddCommand(result, id, f => f.ischild || f.iscontainer || f.iscontact || f.ischatitem, LastGroup);
                        break;
                    case ChatCommandID.PrincipalListing:
                        AddCommand(result, id, f => f.isworkspace, ListingGroup);
                        break;
                    case ChatCommandID.DirectoryCreate:
                        AddCommand(result, id, f => f.iscontainer && !f.isreadonly && !f.isconversation, CreateGroup);
                        break;
                    case ChatCommandID.Upload:
                        // No group argument is given, so AddCommand places Upload in DefaultGroup
                        // (priority 50).
                        AddCommand(result, id, f => f.iscontainer && !f.isreadonly);
                        break;
                    case ChatCommandID.CredentialExport:
                        AddCommand(result, id, f => f.iscredential, MiscellaneousGroup);
                        break;
                    case ChatCommandID.CredentialImport:
                        AddCommand(result, id, f => f.isworkspace, MiscellaneousGroup);
                        break;
                    case ChatCommandID.UriInspect:
                        AddCommand(result, id, f => f.isworkspace, MiscellaneousGroup);
                        break;
                    case ChatCommandID.ContactAdd: 
                        // ContactAdd appears on the workspace, and for a contact only when that
                        // contact came from a search result.
                        AddCommand(result, id, f => f.isworkspace || (f.issearchresult && f.iscontact));
                        break;
                    case ChatCommandID.ContactPublish:
                        AddCommand(result, id, f => f.iscredential);
                        break;
                    case ChatCommandID.ContactListing:
                        AddCommand(result, id, f => f.isworkspace, ListingGroup);
                        break;
                    case ChatCommandID.ContactRemove:
                        AddCommand(result, id, f => f.iscontact && !f.isreadonly, DeleteGroup);
                        break;
                    case ChatCommandID.ContactExport:
                        AddCommand(result, id, f => f.iscontact, MiscellaneousGroup);
                        break;
                    case ChatCommandID.ConversationOpen:
                        AddCommand(result, id, f => f.iscontact);
                        break;
                    case ChatCommandID.CollectionCreate:
                        AddCommand(result, id, f => f.isworkspace);
                        break;
                    case ChatCommandID.CollectionMount:
                        AddCommand(result, id, f => f.issharinginvitation || f.isroot || f.canmount);
                        break;
                    case ChatCommandID.CollectionUnMount:
                        AddCommand(result, id, f => f.ismounted, DeleteGroup);
                        break;
                    case ChatCommandID.CollectionRemove:
                        AddCommand(result, id, f => f.ismounted, DeleteGroup);
                        break;
                    case ChatCommandID.MessageListing:
                        AddCommand(result, id, f => f.isworkspace, ListingGroup);
                        break;
                    case ChatCommandID.MessageSend:
                        AddCommand(result, id, f => f.isworkspace || f.iscontact, CreateGroup);
                        break;
                    case ChatCommandID.MessageReply:
                        AddCommand(result, id, f => f.ismessagereceived, CreateGroup);
                        break;
                    case ChatCommandID.MessageForward:
                        AddCommand(result, id, f => f.ismessage, CreateGroup);
                        break;
                    case ChatCommandID.MessageDelete:
                        AddCommand(result, id, f => f.ismessage, CreateGroup);
                        break;
                    case ChatCommandID.PostingCreate:
                        AddCommand(result, id, f => f.isworkspace || f.isconversation || f.cancomment, CreateGroup);
                        break;
                    case ChatCommandID.PostingListing:
                        AddCommand(result, id, f => f.cancomment);
                        break;
                    case ChatCommandID.PostingDelete:
                        AddCommand(result, id, f => f.isposting && f.isowner, DeleteGroup);
                        break;
                    case ChatCommandID.PostingHonorate:
                        AddCommand(result, id, f => f.canhonorate);
                        break;
                    case ChatCommandID.RepositoryConnect:
                        AddCommand(result, id, f => f.isworkspace);
                        break;
                    case ChatCommandID.RepositoryListing:
                        AddCommand(result, id, f => f.isworkspace, ListingGroup);
                        break;
                    case ChatCommandID.RepositoryQuota: break;
                    case ChatCommandID.RepositoryVoucherPush: break;
                    case ChatCommandID.RepositoryVoucherSetup: break;
                    case ChatCommandID.RepositoryRemove: break;
                    case ChatCommandID.RepositoryAdministration: break;
                    case ChatCommandID.AccountView:
                        AddCommand(result, id, f => f.isaccount && f.ischild, FirstGroup);
                        break;
                    case ChatCommandID.AccountListing:
                        AddCommand(result, id, f => f.isworkspace, ListingGroup);
                        break;
                    case ChatCommandID.AccountTransfer:
                        AddCommand(result, id, f => f.isaccount || f.isvouchertransfer || f.iscontact);
                        break;
                    case ChatCommandID.AccountReceive:
                        AddCommand(result, id, f => f.isaccount || f.iscointransfer);
                        break;
                    case ChatCommandID.AccountTransferRevert:
                        AddCommand(result, id, f => f.iscoininflight);
                        break;
                    case ChatCommandID.AccountOpen: break;
                    case ChatCommandID.AccountTransferRedo: break;
                    case ChatCommandID.AccountTransferInquiry: break;
                    case ChatCommandID.AccountRevert: break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// A null group falls back to DefaultGroup, so every registered command carries a group
        /// with a Priority for GetActions to sort on.
        /// </summary>
        private static void AddCommand(Dictionary<ChatCommandID, MenuCommand> result, ChatCommandID id, Func<ChatItemMenuFlags, bool> condition, MenuGroup group = null)
        {
            group = group ?? DefaultGroup;
            result.Add(id, new MenuCommand(id, condition).WithGroup(group));
        }

        /// <summary>
        /// Evaluated each time it is read. GetItemMenuFlags checks it before building its debug log
        /// entry.
        /// </summary>
        static bool Verbose => ClassTrace.IsTraceEnabled(typeof(ChatMenuFactory));

        /// <summary>
        /// Computes flags from the presentation, lets flagsfilter rewrite them, and hands the
        /// result to the flag-driven GetActions. The flags are computed when this method is called,
        /// but matching against the table happens only when the returned sequence is enumerated.
        /// </summary>
        public static IEnumerable<object> GetActions(
            IPresentation presentation, 
            bool ischild = false, 
            Change change = null,
            Func<ChatItemMenuFlags,ChatItemMenuFlags> flagsfilter = null)
        {
            ChatItemMenuFlags
                flags = new ChatItemMenuFlags();

            flags = GetItemMenuFlags(presentation, ischild, change);

            // The filter sees the fully computed flags and its return value replaces them, so it
            // can both set and clear flags before any predicate runs.
            flags = (flagsfilter != null) ? flagsfilter(flags) : flags;

            return GetActions(flags);
        }

        /// <summary>
        /// Runs lazily: nothing is matched until the sequence is enumerated, and it then yields
        /// exactly one ActionCommandIDList. Example with only iscontact set: MessageSend (group
        /// 40), ConversationOpen and AccountTransfer (50), ContactExport (60), ContactRemove (90)
        /// and ItemProperties (99) match. That gives five runs separated by four Separator IDs.
        /// </summary>
        public static IEnumerable<object> GetActions(ChatItemMenuFlags flags)
        {

            List<MenuCommand>
                commands = new List<MenuCommand>();

            foreach(var i in Descriptors)
            {
                // Each predicate sees the same flags. A command whose predicate is false is left
                // out, and with no matches the list passed on is empty.
                if (i.Value.Condition(flags))
                {
                    commands.Add(i.Value);
                }
            }

            // GroupBy keys on the MenuGroup instance and keeps groups in order of first
            // appearance. The stable OrderBy below preserves that order for groups with equal
            // Priority.
            IEnumerable<IGrouping<MenuGroup, MenuCommand>>
                groups = commands.GroupBy(c => c.Group);

            List<ChatCommandID>
                ids = new List<ChatCommandID>();

            foreach(var group in groups.OrderBy(e => e.Key.Priority))
            {
                // A Separator goes before every group except the first. The list therefore never
                // starts or ends with one and never has two in a row.
                if (0 < ids.Count)
                    ids.Add(ChatCommandID.Separator);

                ids.AddRange(group.Select(f => f.CommandID));
            }

            yield return CreateActionCommandIDList(ids);

        }

        /// <summary>
        /// Alternative to the table, in which fixed branches pick IDs directly from the flags.
        /// These branches include IDs the table never registers, such as Developer, Dashboard,
        /// Refresh, PublicationReward and CopyToClipboard, and they insert no Separator.
        /// </summary>
        public static IEnumerable<object> GetActions4976(ChatItemMenuFlags flags)
        {
            var result = new OrderedSet<ChatCommandID>();

            // For the workspace a fixed list is produced, and no other flag is consulted.
            if (flags.isworkspace)
            {
                result.Add(ChatCommandID.Developer);

                result.Add(ChatCommandID.CollectionCreate);
                result.Add(ChatCommandID.CollectionMount);

                result.Add(ChatCommandID.RepositoryListing);
                result.Add(ChatCommandID.RepositoryConnect);

                result.Add(ChatCommandID.ContactListing);
                result.Add(ChatCommandID.ContactAdd);

                result.Add(ChatCommandID.MountTableListing);

                result.Add(ChatCommandID.PostingCreate);
                result.Add(ChatCommandID.MessageListing);

                result.Add(ChatCommandID.AccountListing);
                result.Add(ChatCommandID.PrincipalListing);
                result.Add(ChatCommandID.Dashboard);
            }
            else
            {
                // Outside the workspace the checks are independent, so one item can collect
                // commands from several branches in this order. Some IDs are added more than once,
                // such as ItemProperties for a contact that is also a child, or CollectionMount
                // for a root that is also a sharing invitation.
                if (flags.isconversation)
                {
                    result.Add(ChatCommandID.PostingCreate);
                }

                if (flags.issearchresult && flags.iscontact)
                {
                    result.Add(ChatCommandID.ContactAdd);
                }

                if (flags.iscontact)
                {
                    result.Add(ChatCommandID.ConversationOpen);
                    result.Add(ChatCommandID.MessageSend);                    
                    result.Add(ChatCommandID.ItemProperties);
                }

                if (flags.iscredential)
                {
                    result.Add(ChatCommandID.CredentialExport);
                    result.Add(ChatCommandID.ContactPublish);
                }

                if (flags.ischild)
                {
                    result.Add(ChatCommandID.ItemView);

                    if (flags.candelete)
                    {
                        result.Add(ChatCommandID.ItemDelete);
                    }
                }

                if (flags.ischild || flags.iscontainer)
                {
                    result.Add(ChatCommandID.ItemProperties);
                }

                // Received takes precedence: flags marked both received and sent get Reply as
                // well, and the sent branch is not reached.
                if (flags.ismessagereceived)
                {
                    result.Add(ChatCommandID.MessageReply);
                    result.Add(ChatCommandID.MessageForward);
                    result.Add(ChatCommandID.MessageDelete);
                }
                else if (flags.ismessagesent)
                {
                    result.Add(ChatCommandID.MessageForward);
                    result.Add(ChatCommandID.MessageDelete);
                }

                if (flags.issharinginvitation)
                {
                    result.Add(ChatCommandID.CollectionMount);
                }

                if (flags.iscointransfer)
                {
                    result.Add(ChatCommandID.AccountReceive);
                }

                if (flags.isroot)
                {
                    result.Add(ChatCommandID.CollectionMount);
                }

                if (flags.iscontainer && !flags.isreadonly)
                {
                    result.Add(ChatCommandID.Upload);
                    result.Add(ChatCommandID.DirectoryCreate);
                }

                if (flags.iscontainer)
                {
                    result.Add(ChatCommandID.Refresh);
                }



                // An account that is not a child also gets AccountListing. Transfer and receive
                // are offered in both cases.
                if (flags.isaccount)
                {
                    if (!flags.ischild)
                    {
                        result.Add(ChatCommandID.AccountListing);
                    }

                    result.Add(ChatCommandID.AccountTransfer);
                    result.Add(ChatCommandID.AccountReceive);
                }
                
                // Child voucher transfers get Redo and others get Inquiry. Coins in flight add
                // Revert, plus CopyToClipboard only when the item is not a child.
                if (flags.isvouchertransfer)
                {
                    if (flags.ischild)
                    {
                        result.Add(ChatCommandID.AccountTransferRedo);
                    }
                    else
                    {
                        result.Add(ChatCommandID.AccountTransferInquiry);
                    }

                    if (flags.iscoininflight)
                    {
                        result.Add(ChatCommandID.AccountTransferRevert);

                        if (!flags.ischild)
                        {
                            result.Add(ChatCommandID.CopyToClipboard);
                        }
                    }
                }

                if (flags.cancomment)
                {
                    result.Add(ChatCommandID.PostingListing);
                    result.Add(ChatCommandID.PostingCreate);
                }

                if (flags.canreward)
                {
                    result.Add(ChatCommandID.PublicationReward);
                }

                if (flags.isposting && flags.isowner)
                {
                    result.Add(ChatCommandID.PostingDelete);
                }
            }

            yield return CreateActionCommandIDList(result);
        }

        /// <summary>
        /// Wraps a caller-supplied ID sequence without filtering or reordering. Separator entries
        /// in it become "-".
        /// </summary>
        public static IEnumerable<object> GetActions(IEnumerable<ChatCommandID> commands)
        {
            yield return CreateActionCommandIDList(commands);
        }

        private static object CreateActionCommand(ChatCommandID cmdid)
        {
            return ChatActionCommandFactory.CreateActionCommand(cmdid, null);
        }

        /// <summary>
        /// Every GetActions path ends here. Each ID is converted to its text form, and the results
        /// are combined through ToSeparatorList, with a single space as argument, into the SList
        /// property.
        /// </summary>
        private static ActionCommandIDList CreateActionCommandIDList(IEnumerable<ChatCommandID> list)
        {
            return new ActionCommandIDList()
            {
                SList = list.Select(ConvertCommandIDToSListItem).ToSeparatorList(" "),
            };
        }

        private static string ConvertCommandIDToSListItem(ChatCommandID argument)
        {
            // Separator becomes "-" so it can be told apart from command names. Any other ID uses
            // its enum name, e.g. MessageSend gives "MessageSend".
            return argument == ChatCommandID.Separator ? "-" : argument.ToString();
        }

        /// <summary>
        /// Derives menu flags from the presentation type, its manifest entry and the optional
        /// change. Flags not set below keep the defaults of a new ChatItemMenuFlags.
        /// </summary>
        private static ChatItemMenuFlags GetItemMenuFlags(IPresentation presentation, bool ischild, Change change)
        {
            IManifestEntry
                entry = presentation.Entry;

            ChatItemMenuFlags
                flags = new ChatItemMenuFlags();

            // A missing manifest yields the default ManifestKind through GetValueOrDefault, and
            // kind is used only for the conversation check below.
            ManifestKind
                kind = (entry.Manifest?.Template).GetValueOrDefault();

            flags.ischild = ischild;
            // Entries whose source is a publication cache count as search results, which the
            // ContactAdd condition uses.
            flags.issearchresult = entry.Source is PublicationCacheManifestSource;
            flags.iscontact = presentation is ContactPresentation;
            flags.iscredential = presentation is CredentialPresentation;
            flags.isconversation = kind == ManifestKind.ChatConversation;
            flags.isowner = presentation.IsPublicationOwner;
            // An empty entry path marks the workspace itself, which switches on the
            // workspace-level commands.
            flags.isworkspace = entry.Path.Length == 0;
            flags.isreadonly = presentation.IsReadOnly;

            // Without a change, isroot and iscontainer stay false, so container commands such as
            // Upload and DirectoryCreate are not offered.
            if (change != null)
            {
                flags.isroot = change.Kind == Template.root;
                flags.iscontainer = change.Kind.IsContainer();
            }

            if (presentation is MessagePresentation message)
            {
                flags.ismessage = true;

                // Dispositions other than Received and Sent leave both flags false, while
                // ismessage stays true.
                switch (message.Disposition)
                {
                    case MessageDisposition.Received: flags.ismessagereceived = true; break;
                    case MessageDisposition.Sent: flags.ismessagesent = true; break;
                }

                // The MessageIntent text selects coin transfer or sharing invitation. A null
                // manifest, a missing property or any other value sets neither.
                string 
                    intent = message.Manifest?.GetPropertyText("MessageIntent");

                switch (intent)
                {
                    case "CoinTransfer": flags.iscointransfer = true; break;
                    case "SharingInvitation": flags.issharinginvitation = true; break;
                }
            }

            if (presentation is PublicationPresentation publication)
            {
                // Frames and postings reached as a PublicationPresentation can be rewarded.
                switch (publication.Kind)
                {
                    case ManifestKind.PublicationFrame:
                    case ManifestKind.Posting:
                        flags.canreward = true;
                        break;
                }
            }

            // Switches on the presentation's own Kind, not on the manifest template read above.
            switch (presentation.Kind)
            {
                case ManifestKind.PublicationFrame:
                    flags.cancomment = true;
                    break;
                case ManifestKind.Posting:
                    flags.isposting = true;

                    // Permissions are a space-separated word list. For example, "comment
                    // honoration" sets both canhonorate and cancomment, while a missing property
                    // leaves both false for a posting.
                    if (presentation.Manifest.GetPropertyText("PostingPermissions") is string permissions)
                    {
                        var
                            hashset = permissions.Split(new char[] { ' ' }).ToHashSet();

                        flags.canhonorate = hashset.Contains("honoration");
                        flags.cancomment = hashset.Contains("comment");
                    }
                    break;
                default:
                    break;
            }

            // Writes a debug trace of the computed flags and the entry source type, only when
            // tracing is enabled for this class.
            if (Verbose)
            {
                Log.Create(LogSeverity.debug)
                    .WithHeader($"M4496-21: CHAT actions for [{presentation}] {entry.Path.ToPath()}")
                    .WithFormattedData(new
                    {
                        Source = entry.Source.GetType().Name,
                        Flags = flags
                    })
                    .Submit();
            }

            return flags;
        }
    }
}
