/*
 * Handles the chat CREATE command in two modes: "validate" reports what a mount would look like,
 * and "mount" performs the mount and may publish the collection. Each input is resolved once, on
 * first read, by a Validate method wrapped in a Lazy field, and these methods read one another's
 * properties, so the collection URI, logical name and mount path are derived as a chain rather
 * than in a fixed order. Execute must fill the pre-translated collection binding before any of
 * those lazy values is read, because the given-URI and existing-mount lookups depend on it. Both
 * modes build a ChatCreateResult and hand it to AddResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Common;
using Common.Collections;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Manifest;
using DORLERIA.Shell.Model;
using DORLERIA.Publications;
using Applications.Chat.Data;
using Applications.Chat.Exceptions;
using Applications.Chat.Manifest;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using static Common.ExceptionExtensions;
using DORLERIA.Extensions;
using DORLERIA.Validation;
using Presentation.PHTML;
using Applications.Chat.Converters;

namespace Applications.Chat.Operations.Implementation
{
    /// <summary>
    /// Runs one CREATE command. Its state is the command, a set of lazily computed inputs, and the
    /// collection binding that Execute fills before dispatching.
    /// </summary>
    class ChatCreateOperation: Operation
    {
        /// <summary>
        /// Each Lazy field caches the result of its matching Validate method. With the Func-only
        /// constructor, a factory runs at most once under contention, and if it throws, the same
        /// exception is rethrown on every later read.
        /// </summary>
        readonly Lazy<string[]> _mountpath;
        readonly Lazy<string> _collectionuri;
        readonly Lazy<IRepositoryLocator> _repository;
        /// <summary>
        /// Holds a Task rather than a value, so the status lookup starts once and every await of
        /// StatusInfo shares its outcome.
        /// </summary>
        readonly Lazy<Task<CollectionStatus>> _statusinfo;
        readonly Lazy<ICollectionManagerEntry> _existingmount;
        readonly Lazy<PublicationProperties> _properties;
        readonly Lazy<ManifestKind> _collectiontemplate;
        readonly Lazy<string> _presentationdirectory;
        readonly Lazy<string[]> _participantnames;
        readonly Lazy<string> _givencolluri;
        readonly Lazy<string> _displayname;
        readonly Lazy<string> _logicalname;
        readonly Lazy<string> _action;

        /// <summary>
        /// Null until Execute sets it from PreTranslateCollectionURI. Any earlier read of
        /// GivenCollectionURI or ExistingMount would pass a null URI to the validator and cache
        /// that result.
        /// </summary>
        CollectionBinding _colluriarg;          

        public override string ActionCode
        {
            get => _action.Value;
        }

        protected string Author
        {
            // Falls back to "anonymous" when there is no security context or it has no user name.
            get => Security?.UserName ?? "anonymous";
        }

        protected string CollectionURI
        {
            get => _collectionuri.Value;
        }

        protected string GivenCollectionURI
        {
            get => _givencolluri.Value;
        }

        public ChatCreateCommand Command
        {
            get;
        }

        public override string CommandName
        {
            get => "CREATE";
        }

        protected bool CreateIf
        {
            get => Command.CreateIf;
        }

        protected string DisplayName
        {
            get => _displayname.Value;
        }

        protected ICollectionManagerEntry ExistingMount
        {
            get => _existingmount.Value;
        }

        /// <summary>
        /// Editing means a logical path was supplied; in that case ValidateMountPath takes the path
        /// unchanged.
        /// </summary>
        protected bool IsEditing
        {
            get => IsLogicalPathSpecified;
        }

        protected bool IsLogicalPathSpecified
        {
            get => Path.Length != 0;
        }

        protected string LogicalName
        {
            get => _logicalname.Value;
        }

        protected string PresentationDirectory
        {
            get => _presentationdirectory.Value;
        }

        protected ManifestKind CollectionTemplate
        {
            get => _collectiontemplate.Value;
        }

        protected string[] MountPath
        {
            get => _mountpath.Value;
        }

        protected string[] ParticipantNames
        {
            get => _participantnames.Value;
        }

        protected PublicationProperties Properties
        {
            get => _properties.Value;
        }

        public IRepositoryLocator Repository
        {
            get => _repository.Value;
        }

        protected Task<CollectionStatus> StatusInfo
        {
            get => _statusinfo.Value;
        }

        protected bool UpdatePublication
        {
            get => Command.UpdatePublication;
        }

        public ChatCreateOperation
            (
                OperationContext context 
            ):
            base(context)
        {
            // The cast throws InvalidCastException if the context carries any other command type.
            Command = (ChatCreateCommand)context.Command;

            // Template and logical path are handed to the base first, because the validators later
            // read Template and Path.
            SetTemplate(Command.CollectionTemplate);
            SetLogicalPath(Command.LogicalPath);

            // Nothing is evaluated here; each factory runs on first access of its property.
            _collectionuri = new Lazy<string>(ValidateCollectionURI);
            _mountpath = new Lazy<string[]>(ValidateMountPath);
            _statusinfo = new Lazy<Task<CollectionStatus>>(ValidateStatusInfo);
            _presentationdirectory = new Lazy<string>(ValidatePresentationDirectory);
            _existingmount = new Lazy<ICollectionManagerEntry>(ValidateExistingMount);
            _properties = new Lazy<PublicationProperties>(ValidatePublicationProperties);
            _collectiontemplate = new Lazy<ManifestKind>(ValidateCollectionTemplate);
            _participantnames = new Lazy<string[]>(ValidateParticipantNames);
            _repository = new Lazy<IRepositoryLocator>(ValidateRepository);
            _givencolluri = new Lazy<string>(ValidateGivenCollectionURI); 
            _logicalname = new Lazy<string>(ValidateLogicalName); 
            _displayname = new Lazy<string>(ValidateDisplayName); 
            _action = new Lazy<string>(ValidateAction);
        }

        private string ValidateAction()
        {
            // A missing action defaults to "validate", and lowercasing lets a value such as
            // "MOUNT" match the "mount" case in Execute.
            return (Command.Action ?? "validate").ToLower();
        }

        private string ValidateGivenCollectionURI()
        {   
            // Uses the binding's URI, which for an http or https argument is the collection URI
            // found in the site info, not the site address.
            string uri = CollectionUriValidator.ValidateCollectionURI(_colluriarg?.CollectionURI, true);

            if (uri != null)
            {
                Trace
                (
                    ShowValidation,
                    "M4948-03: using given collection-uri " + uri.Quote() + ".");
            }

            return uri;
        }

        private PublicationProperties ValidatePublicationProperties()
        {
            PublicationProperties result = Command.Properties ?? new PublicationProperties();

            result.Kind = Command.CollectionTemplate ?? result.Kind;
            result.CollectionURI = Command.CollectionURI ?? result.CollectionURI;

            Trace
            (
                ShowValidation,
                "M4948-02: using publication properties:",
                Common.ObjectDebugFormatter.ToDebugString(result));

            return result;
        }

        /// <summary>
        /// Looks up an already-mounted collection, by the translated collection URI when there is
        /// one and otherwise by the logical path. It returns null when neither is available or
        /// neither lookup finds an entry.
        /// </summary>
        private ICollectionManagerEntry ValidateExistingMount()
        {
            string uri;
            ICollectionManagerEntry result = null;
            
            // The pre-translated binding is used here, so an http or https site address finds an
            // existing mount by the collection URI it resolves to.
            uri = CollectionUriValidator.ValidateCollectionURI(_colluriarg?.CollectionURI, true);

            if (uri == null)
            {
                if (IsLogicalPathSpecified)
                {
                    ICollectionManagerEntry cme = Collections
                        .OpenCollection(Path, false);

                    if (cme != null)
                    {
                        result = cme;
                    }
                }
            }
            else
            { 
                ICollectionManagerEntry cme = Collections
                    .OpenCollectionURI(uri);

                if (cme != null)
                {
                    result = cme;
                }
            }

            if (result != null)
            {
                Trace
                (
                    ShowValidation, 
                    "M4534-13: using existing collection host " + 
                        result.FileName.Quote() + ".");
            }

            return result;
        }

        /// <summary>
        /// Chooses the collection URI by precedence: an existing mount's own URI, then the given
        /// URI, then a newly created one when CreateIf is set, otherwise null. Because
        /// ExistingMount is checked first, a logical path that is already mounted wins over a
        /// different URI given on the command.
        /// </summary>
        private string ValidateCollectionURI()
        {
            string uri, summary;

            string gvnuri = GivenCollectionURI;
            ICollectionManagerEntry existingentry = ExistingMount;

            if (existingentry != null)
            {
                uri = existingentry.CollectionURI;
                summary = "existing";
            }
            else if (gvnuri != null)
            {
                uri = gvnuri;
                summary = "given";
            }
            else if (CreateIf)
            {
                // A participant-derived URI is created only if some participant is neither the
                // current UserName nor "public". For example, participants "u1" and "public" with
                // UserName "u1" fall back to the parameterless CreateCollectionURI.
                if (ParticipantNames.Any(IsParticipantRelevantForCollectionURI))
                {
                    uri = PublicationOperations.CreateCollectionURI
                    (
                        CollectionTemplate,
                        ParticipantNames
                    );
                }
                else
                {
                    uri = PublicationOperations.CreateCollectionURI();
                }

                summary = "created";
            }
            else
            {
                uri = null;
                summary = null;
            }

            Trace
            (
                ShowValidation, 
                "M4387-06: using [CollectionURI]: " + ((uri != null ? uri.Quote() : null) ?? "(unspecified)") + " " + 
                    summary + ".");

            return uri;
        }

        /// <summary>
        /// Filters out the operation's own UserName and the literal "public"; every other name
        /// counts.
        /// </summary>
        private bool IsParticipantRelevantForCollectionURI
            (
                string argument
            )
        {
            bool result;

            if (argument == UserName)
            {
                result = false;
            }
            else if (argument == "public")
            {
                result = false;
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Picks a logical name by precedence: the explicit command value, the last segment of the
        /// logical path, a digest of the collection URI formatted by To20String, or the display
        /// name for a private folder. Reading CollectionURI here can itself create a new URI when
        /// CreateIf is set.
        /// </summary>
        private string ValidateLogicalName()
        {
            string result;

            if (Command.LogicalName != null)
            {
                result = Command.LogicalName;
            }
            else if (Path.Length != 0)
            {
                result = Path.Last();
            }
            else if (CollectionURI != null) 
            {
                result = Common.DigestFormatter
                    .To20String(Common.StringExtensions.ToSHA256(CollectionURI));
            }
            else if (CollectionTemplate == ManifestKind.PrivateFolder && 
                Command.Properties?.DisplayName != null)
            {
                result = Command.Properties.DisplayName;
            }
            else
            {
                result = null;
            }

            if (result != null)
            {
                // Any chosen name must pass file-name validation, since it becomes the last
                // segment of the mount path; a null name skips the check.
                Check(Common.NameValidation.ValidateFileName(result),
                    "E4532-11: logical-name must be a filename.");
            }

            Trace
            (
                ShowValidation,
                "M4387-05: using [LogicalName] " + (result?.Quote() ?? "(unavailable)") + ".");

            return result;
        }

        private string ValidatePresentationDirectory()
        {
            string result;

            if (Command.PresentationDirectory != null)
            {
                result = Command.PresentationDirectory;
            }
            else if(Path.Length != 0)
            {
                // Without an explicit directory, the parent of the logical path is used: the path
                // a/b/c gives the rooted form of a/b.
                result = Path.Take(Path.Length - 1).ToRootedPath();
            }
            else
            {
                result = null;
            }

            Trace
            (
                ShowValidation,
                "M4387-05: using [PresentationDirectory] " + (result?.Quote() ?? "(unavailable)") + ".");

            return result;
        }

        /// <summary>
        /// Builds the mount path. An edited path is used as it stands. Otherwise the logical name
        /// is appended to a directory, chosen as the presentation directory, then the template's
        /// default container, then ".". It is null when there is no logical name.
        /// </summary>
        private string[] ValidateMountPath()
        {
            string[] result;

            if (IsEditing)
            {
                result = Path;
            }
            else if (LogicalName != null)
            {
                string dir; 
                
                if (PresentationDirectory == null)
                {
                    if (CollectionTemplate != ManifestKind.Unspecified)
                    {
                        dir = ManifestKindClassifier.GetDefaultContainerPath(CollectionTemplate);
                    }
                    else
                    {
                        dir = ".";
                    }
                }
                else
                {
                    dir = PresentationDirectory;
                }

                // With no presentation directory, an unspecified template and logical name "x",
                // the string "./x" is what gets parsed into segments.
                result =  PathBuilder.Parse(dir + "/" + LogicalName).ToArray();
            }
            else
            {
                result = null;
            }

            Trace
            (
                ShowValidation,
                "M4387-05: using mount-path " + 
                    (result?.ToRootedPath()?.Quote() ?? "(unavailable)") + ".");

            return result;
        }

        private IRepositoryLocator ValidateRepository()
        {
            IRepositoryLocator result;

            string reploc = Command.RepositoryLocation;

            // An explicit repository location is resolved through RM. Otherwise the server's
            // default repository is used. A null result is allowed and only traced.
            if (reploc != null)
            {
                result = RM.GetRepositoryLocator(reploc);
            }
            else
            {
                result = Server.Collections.DefaultRepository;
            }

            if (result != null)
            {
                Trace
                (
                    ShowValidation,
                    "M4942-12: using repository " + result.Location.Quote() + ".");
            }
            else
            {
                Trace(ShowValidation, "M4942-13: no repository specified.");
            }

            return result;
        }

        /// <summary>
        /// Reading CollectionURI and Repository here triggers their resolution if it has not
        /// already happened.
        /// </summary>
        private async Task<CollectionStatus> ValidateStatusInfo()
        {
            CollectionStatus result = await GetCollectionStatus
            (
                CollectionURI,
                Repository);
                
            Trace
            (
                ShowValidation,
                "M4533-13: found [CollectionStatus] state [" + result.State.ToString() + "]:",
                Common.ObjectDebugFormatter.ToDebugString(result));


            return result;
        }

        /// <summary>
        /// Merges the collection's current ACL with the ACL requested in the command properties.
        /// With adjustowner, the first entry for the current user is set to "owner" in the returned
        /// collection; CreateValidate asks for this, CreateEffectuate does not.
        /// </summary>
        private AccessControlCollection ValidateACL
            (
                CollectionStatus sinfo,
                bool adjustowner = false
            )
        {
            AccessControlCollection request = Command.Properties?.AccessControl;
            AccessControlCollection result = AccessControlOperations.CombineRequested(sinfo.ACL, request);

            if(adjustowner)
            {
                AccessControlEntry entry = result.Entries
                    .Where(e => e.UserName == Security.UserName)
                    .FirstOrDefault();

                if (entry != null)
                {
                    entry.Permission = "owner";
                }
            }

            Trace
            (
                ShowValidation,
                "M4532-07: using [AccessControl]:", 
                Common.ObjectDebugFormatter.ToDebugString(result));
            
            return result;
        }

        /// <summary>
        /// A null Template yields Unspecified. Otherwise it must parse as a ManifestKind name, and
        /// this generic TryParse overload compares case-sensitively, so a failure stops the
        /// operation through Check.
        /// </summary>
        private ManifestKind ValidateCollectionTemplate()
        {
            ManifestKind result = ManifestKind.Unspecified;

            if (Template != null)
            {
                Check(
                    Enum.TryParse<ManifestKind>(Template, out result),
                    "E4531-18: manifest template " + Template.Quote() +
                        " unsupported.");
            }

            Trace
            (
                ShowValidation,
                "M4958-21: using collection-template " + result.ToString() + ".");

            return result;
        }

        /// <summary>
        /// Collects the participants as the author first, followed by the user names in the
        /// requested ACL entries. ValidateCollectionURI uses these names to decide whether to
        /// derive the URI from participants.
        /// </summary>
        private string[] ValidateParticipantNames()
        {
            var names = new OrderedSet<string>();

            names.Add(Author);

            AccessControlCollection acl = Properties.AccessControl;

            if (acl != null && acl.Entries is var entries && entries != null)
            {
                names.AddRange(entries.Select(e => e.UserName));
            }

            return names.ToArray();
        }

        private string ValidateDisplayName()
        {
            string result = Properties.DisplayName;

            if (result != null)
            {
                Trace
                (
                    ShowValidation,
                    "M4958-22: using display-name " + result.Quote() + ".");
            }
            
            return result;
        }

        /// <summary>
        /// The binding is translated before the try block, so a failure in the site-info lookup
        /// propagates without the result trace in finally.
        /// </summary>
        public override async Task Execute()
        {
            Exception error = null;
            
            Trace(Verbose,"M4547-03: CHAT operation CREATE ...", 
                Common.ObjectDebugFormatter.ToDebugString(Command));

            _colluriarg = await PreTranslateCollectionURI(Command.CollectionURI);

            try
            {
                switch (ActionCode)
                {
                    case "validate":
                        await CreateValidate();
                        break;
                    case "mount":
                        await CreateEffectuate();
                        break;
                    default:
                        throw new ArgumentException("E4380-03: CHAT operation CREATE action " +
                            ActionCode.Quote() + " was not supported.");
                }
            }
            catch(Exception ex)
            {
                // The exception is kept so that the finally block can decide through ShouldTrace
                // whether to trace the failed result.
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                if(ShouldTrace(error))
                {
                    TraceResult
                    (
                        Command,
                        error,
                        "U4945-09");
                }
            }
        }

        /// <summary>
        /// Result of pre-translation: the collection URI to use and, for site addresses, the
        /// repository list taken from the site info.
        /// </summary>
        class CollectionBinding
        {
            public string CollectionURI;
            public List<string> Repositories;
        }

        /// <summary>
        /// Normalizes the argument. An http or https address is replaced by the binding read from
        /// its site info. Any other scheme is kept as its string form, and a null argument leaves
        /// an empty binding.
        /// </summary>
        private async Task<CollectionBinding> PreTranslateCollectionURI(string argument)
        {
            CollectionBinding result = new CollectionBinding();

            Uri uri = CollectionUriValidator.NormalizeCollectionURI(argument, true);

            switch (uri?.Scheme)
            {
                case "http":
                case "https":

                    result = await GetCollectionUriFromSiteInfo(uri);
                    break;

                default:

                    if (uri != null)
                    {
                        result.CollectionURI = uri.ToString();
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the site info through the shared cache and takes the collection URI and the
        /// repository list from its properties. The repository value is semicolon-separated, so
        /// "r1;r2" becomes the list r1, r2.
        /// </summary>
        private async Task<CollectionBinding> GetCollectionUriFromSiteInfo(Uri uri)
        {
            CollectionBinding result = new CollectionBinding();

            Collections.GetService<IPublicationManager>(out IPublicationManager pm);

            SiteInfoCache sic = GetSiteInfoCache();

            Trace
            (
                true,
                LogSeverity.highlight,
                "M5106-19: acquiring site " + uri.ToString().Quote() +
                    " info ... ");

            SiteInfo sinfo = await sic.GetSiteInfo(uri);

            Trace
            (
                true,
                LogSeverity.pimp,
                "M5106-19: site infos",
                Common.ObjectDebugFormatter.ToDebugString(sinfo));

            result.CollectionURI = sinfo.Properties["quasadex:collection-uri"];

            string rlist = sinfo.Properties["quasadex:repository"];

            // Repositories stays null when the site info has no repository value.
            if (rlist?.Split(';') is string[] sa && sa != null)
            {
                result.Repositories = sa.ToList();
            }

            return result;
        }

        /// <summary>
        /// Reports the outcome without mounting anything. An existing mount is reported as Mounted
        /// with its own path and manifest text. Otherwise the proposed mount path is reported as
        /// AlreadyAdded or ToBeAdded, according to the status's mount-table flag. CreateChatResult
        /// runs before the try, so errors while resolving the URI or logical name are not wrapped
        /// in E4942-07.
        /// </summary>
        private async Task CreateValidate()
        {
            ChatCreateResult createresult = CreateChatResult();

            try
            {
                var sinfo = await StatusInfo;
                var acl = ValidateACL(sinfo,true);

                createresult.AccessControl = acl;

                ICollectionManagerEntry existing = ExistingMount;

                if (existing != null)
                {
                    createresult.Disposition = CollectionDisposition.Mounted;
                    createresult.PresentationPath = existing.PresentationPath.ToRootedPath();
                    createresult.DisplayName = existing.Manifest?.DisplayName;
                    createresult.Description = existing.Manifest?.Description;
                }
                else
                {
                    string mountpath = MountPath.ToRootedPath();

                    Trace
                    (
                        true,
                        LogSeverity.report,
                        "R4534-15: proposing presentation path " + 
                            mountpath.Quote() + " implied by:",
                        Common.ObjectDebugFormatter.ToDebugString
                        (
                            new
                            {
                                logical = LogicalName,
                                mountpath = MountPath?.ToRootedPath(),
                                presentationpath = Path.ToRootedPath(),
                                template = CollectionTemplate,
                                acl = acl
                            }
                        ));

                    createresult.DisplayName = DisplayName;
                    createresult.Description = Properties.Description;
                    createresult.PresentationPath = mountpath;
                    // The rooted mount path is also returned as a segment list, so callers do not
                    // have to split it.
                    createresult.MountPathSGL = ChatChangeSetConverter.ConvertToPathSegmentList
                    (
                        mountpath,
                        false,
                        false);
                    createresult.Disposition = sinfo.IsInMountTable ? 
                        CollectionDisposition.AlreadyAdded : 
                        CollectionDisposition.ToBeAdded;
                }
            }
            catch (Exception ex)
            {
                throw new ChatOperationException(
                "E4942-07: CHAT mount validation failed.", ex);
            }

            AddResult(createresult);
        }

        /// <summary>
        /// Performs the mount. It reads the status and ACL first, mounts or reuses the collection,
        /// then publishes only when ShouldPublish allows. Errors here propagate unwrapped.
        /// </summary>
        private async Task CreateEffectuate()
        {
            ChatCreateResult createresult = CreateChatResult();

            CollectionStatus sinfo = await StatusInfo;
            var acl = ValidateACL(sinfo,false);
            ICollectionManagerEntry entry = await MountCollection();

            createresult.Disposition = CollectionDisposition.Mounted;
            createresult.PresentationPath = entry.PresentationPath.ToRootedPath();

            if (ShouldPublish(entry))
            {
                await PublishCollection(entry, acl);
            }

            AddResult(createresult);
        }

        /// <summary>
        /// A publication manifest is published only when the author holds owner permission and the
        /// requested template requires publication. An entry with no publication manifest is always
        /// published.
        /// </summary>
        private bool ShouldPublish
            (
                ICollectionManagerEntry entry
            )
        {
            bool publish = false;

            if (entry.Manifest is IPublicationManifest m)
            {
                bool ownergranted = ParticipantConverter.IsUserPermissionGranted(m, Author, PublicationPermission.owner);
                bool requirespublish = ManifestKindClassifier.IsPublicationRequired(CollectionTemplate);

                publish = ownergranted && requirespublish;
            }
            else
            {
                publish = true;
            }

            return publish;
        }

        /// <summary>
        /// Mounts the collection if no existing mount was found, as a persistent mount with
        /// CreateIf on the resolved repository. Otherwise it reuses the existing entry's file name.
        /// Either way the entry is reopened by that path and must exist and carry exactly the
        /// resolved collection URI.
        /// </summary>
        private async Task<ICollectionManagerEntry> MountCollection()
        {
            string mountpath;

            if (ExistingMount == null)
            {
                Trace(Verbose,
                    "M4534-11: CHAT mount " + MountPath.ToRootedPath() + 
                        " " + CollectionURI + " ...");

                mountpath = GetEffectivePresentationPath(); 

                CollectionMountInstruction mount = new CollectionMountInstruction();

                mount.CollectionURI = CollectionURI;
                mount.MountPath = mountpath;
                mount.IsPersistent = true;
                mount.CreateIf = true;
                mount.Repositories.Add(Repository);

                Trace
                (
                    true,
                    "M4501-07: CHAT instruction MOUNT " + CollectionURI.Quote() + 
                        " on " + Repository.Location.Quote() + " ...",
                    Common.ObjectDebugFormatter.ToDebugString(mount));

                await mount.ExecuteAsync(this);
            }
            else
            {
                mountpath = ExistingMount.FileName;
            }

            ICollectionManagerEntry entry = Collections.OpenCollection(PathBuilder.Parse(mountpath), false);

            Check(entry != null, "E4502-09: entry expected.");
            Check(CollectionURI == entry.CollectionURI, 
                "E4533-18: collection-uri mismatch.");

            return entry;
        }

        /// <summary>
        /// The participants decision uses the entry's effective template, while the published Kind
        /// is the requested CollectionTemplate. Most other publication fields come straight from
        /// the resolved properties.
        /// </summary>
        private async Task PublishCollection
            (
                ICollectionManagerEntry entry,
                AccessControlCollection acl
            )
        {
            ManifestKind template = GetEffectiveTemplate(entry);

            Trace(Verbose,
                "M4534-11: CHAT publish " + MountPath.ToRootedPath().Quote() + 
                    " " + CollectionURI.Quote() + " template [" + 
                    template.ToString() + "] ...");

            PublishInstruction publish = new PublishInstruction();

            publish.WithRepository(entry.MasterRepository);
            publish.WorkingDirectory = new DORLERIA.Shell.Model.PathSpecModel(entry.FileName);
            publish.Kind = CollectionTemplate;
            publish.DisplayName = DisplayName;
            publish.Description = Properties.Description;
            publish.LogoURI = Properties.LogoURI;
            publish.RevenueAccountURI = Properties.RevenueAccountURI;
            publish.EnableComments = Properties.EnableComments;

            if (Properties.Keywords is string kwlist && kwlist != null)
            {
                // Keywords are split on spaces and commas and trimmed, so "a b,c" becomes a, b, c.
                publish.Keywords = kwlist.Split(new char[] {' ',',' })
                    .Select(s => s.Trim())
                    .ToList();
            }  

            // Participants are sent only for templates that have them; the sharing group is
            // derived from the combined ACL.
            if(ManifestKindClassifier.HasParticipants(template))
            { 
                publish.Participants.WithGroup
                (
                    ConvertToSharingGroup(acl)
                );
            }

            Trace
            (
                true,
                "M4532-13: CHAT instruction PUBLISH " + CollectionURI.Quote() + " ...", 
                Common.ObjectDebugFormatter.ToDebugString(publish));

            await publish.ExecuteAsync(this);
        }

        /// <summary>
        /// Fills the fields shared by both modes. Reading CollectionURI, LogicalName and Repository
        /// here forces their resolution. CollectionTemplate is copied as the raw Template string,
        /// not the parsed kind.
        /// </summary>
        private ChatCreateResult CreateChatResult()
        {
            ChatCreateResult result = new ChatCreateResult();

            result.Action = ActionCode;
            result.Author = Author;
            result.CollectionTemplate = Template;
            result.CollectionURI = CollectionURI;
            result.LogicalName = LogicalName;
            result.RepositoryLocation = Repository?.Location;

            return result;
        }

        private ManifestKind GetEffectiveTemplate
            (
                ICollectionManagerEntry entry
            )
        {
            // A template recorded in the mounted entry's manifest takes precedence over the one
            // requested.
            return entry?.Manifest?.Template ?? CollectionTemplate;
        }

        /// <summary>
        /// Prefers the computed mount path, then the logical path, then the template's default
        /// container joined with the logical name.
        /// </summary>
        private string GetEffectivePresentationPath()
        {
            string result;

            if (MountPath != null)
            {
                result = MountPath.ToRootedPath();
            }
            else if (IsLogicalPathSpecified)
            {
                result = Path.ToRootedPath();
            }
            else
            {
                result = ManifestKindClassifier.GetDefaultContainerPath(CollectionTemplate)
                    + "/" + LogicalName;
            }

            return result;
        }

        /// <summary>
        /// Fills the properties with the collection URI, the ACL, and the logical name as default
        /// display name and keywords. It then generates the manifest into a change set and writes
        /// it through the entry's file system. The change set returned by the write replaces the
        /// local one and is what gets traced.
        /// </summary>
        private void WriteManifest
            (
                ICollectionManagerEntry entry,
                AccessControlCollection acl
            )
        {
            PublicationProperties properties = Command.Properties ?? new PublicationProperties();

            properties.SubjectURI = CollectionURI;
            properties.DisplayName= properties.DisplayName ?? LogicalName;
            properties.Keywords = properties.Keywords ?? LogicalName;
            properties.AccessControl = acl;

            ChangeSet declaration = ChangeSetFactory.CreateChangeSet();

            ManifestGenerator mg = new ManifestGenerator();

            mg
                .WithAuthor(Security)
                .WithProperties(properties)
                .WithTemplate(Template)
                .WriteTo(declaration);

            declaration = entry.FS.IO.Write(declaration);

            Trace
            (
                true,
                "M4387-07: manifest " + entry.FileName.Quote() + " change-set applied:",
                Common.ObjectDebugFormatter.ToDebugString(properties),
                declaration.ToDebugString()
            );
        }
    }
}
