/*
 * Base class for chat operations. It holds the OperationContext and derives the path, template,
 * template DOM, manifest entry, dashboard manager, security context and file-system info lazily,
 * each computed once on first read and then cached. Subclasses therefore have to call
 * SetLogicalPath and SetTemplate before anything reads Path, Template or a value built from them;
 * a later call has no effect on a value already computed. Info and Manifest both resolve through
 * Path, and Path parses the logical URI after its scheme is stripped and dispatched. The class
 * also gives trace helpers gated by class trace flags, and a collection status lookup that
 * combines mount records, mounted collections and repository security. It implements
 * IInstructionContext as a silent, non-interactive context in which several members throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.RegularExpressions;

using HtmlAgilityPack;

using Newtonsoft.Json;

using Common;

using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Extensions;
using DORLERIA.Security;
using DORLERIA.Publications.Data;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Interfaces;
using DORLERIA.Dashboard;
using DORLERIA.Repositories;
using DORLERIA.Web.DAV;
using DORLERIA.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.Notifications;
using DORLERIA.Validation;

using Applications.Chat.Data;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Diagnostics;
using Applications.Chat.Services;
using Applications.Chat.Manifest;

using Communication.Interfaces;

using Security.Context;
using DORLERIA.Repositories.Abstract;

namespace Applications.Chat.Operations.Abstract {
   using static LogMessageExtensions;

   abstract class Operation : IOperation, IInstructionContext {
      // Construction
      public Operation(OperationContext context) {
         Context = context ?? throw new ArgumentNullException(nameof(context));

         // Each Lazy runs its Validate method on first access and reads _logicalpath or
         // _giventemplate at that moment, not when the object is constructed.
         _path = new Lazy<string[]>(ValidatePath);
         _template = new Lazy<string>(() => ValidateTemplate(_giventemplate));
         _templatedom = new Lazy<ManifestTemplateXmlDocument>(() => ValidateTemplateDOM());
         // The Task itself is cached, so every await of Manifest shares one GetEntry call. A
         // failed lookup rethrows on every await.
         _manifestentry = new Lazy<Task<IManifestEntry>>(() => ValidateManifestEntry());
         _dashboard = new Lazy<IDashboardManager>(() => ValidateDashboardManager());
         _security = new Lazy<ISecurityContext>(() => ValidateSecurity());
         _info = new Lazy<IAONDAVObject>(() => ValidateInfo());
        }

      // Fields
      private string _logicalpath;
      private string _giventemplate;
      private readonly Lazy<ManifestTemplateXmlDocument> _templatedom;
      private readonly Lazy<Task<IManifestEntry>> _manifestentry;
      private readonly Lazy<IDashboardManager> _dashboard;
      private readonly Lazy<ISecurityContext> _security;
      private readonly Lazy<IAONDAVObject> _info;
      private readonly Lazy<string> _template;
      private readonly Lazy<string[]> _path;
      /// <summary>
      /// Set by SetShouldTrace. While true, ShouldTrace returns true whatever the trace flags say.
      /// </summary>
      private bool _shouldtraceexplicit;

      // Operations
      public abstract Task Execute() ;

      public override string ToString() => GetType().Name;

      /// <summary>
      /// ActionCode defaults to "unspecified", so the suffix is omitted only when an override
      /// returns null. For example, a base instance gives "X (unspecified)".
      /// </summary>
      public virtual string ToDebugString() => GetType().Name + (ActionCode == null ? "" : " (" + ActionCode + ")");

      // Properties
      // ---------------------
      public virtual string ActionCode => "unspecified";

      public virtual string CommandName => "unknown";

      public OperationContext Context { get ; }

      protected ICollectionManager Collections => Context.Collections;

      protected IDashboardManager Dashboard => _dashboard.Value;

      protected IAONDAVObject Info => _info.Value;

      protected Task<IManifestEntry> Manifest => _manifestentry.Value;

      protected IManifestCache ManifestCache => Collections.ManifestCache;

      /// <summary>
      /// Strips a leading Chat and a trailing Operation from the type name and upper-cases the
      /// rest; for example, ChatSendOperation gives SEND.
      /// </summary>
      public string OperationName => (GetType().Name.TrimPrefix("Chat").TrimSuffix("Operation")).ToUpper();

      protected string[] Path => _path.Value;

      protected RepositoryManager RM => RepositoryManager.Instance;

      protected ISecurityContext Security => _security.Value;

      protected ChatServer Server => Context.Server;

      protected string Template => _template.Value;

      /// <summary>
      /// Falls back to "anonymous" when there is no security context or it has no user name.
      /// </summary>
      protected virtual string UserName => Security?.UserName ?? "anonymous";

      public bool WantsOutput { get => false; }

      // Common
      // ---------------------
      protected virtual bool Verbose => ClassTrace.IsTraceEnabled(GetType()) ;

      /// <summary>
      /// Verbose turns on both the summary and the warning output. ShowValidation depends only on
      /// its own flag.
      /// </summary>
      protected virtual bool ShowSummary => Verbose || ClassTrace.IsTraceEnabled(typeof(ChatOperationTraceFlag)) ;

      protected virtual bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(ChatOperationErrorsTraceFlag)) ;

      protected virtual bool ShowValidation => ClassTrace.IsTraceEnabled(typeof(ChatOperationValidationTraceFlag)) ;

      protected void Trace(bool condition, LogSeverity severity, string message, params object[] data) {
         if (condition)
            Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }

      protected void Trace(bool condition, string message, params object[] data) {
         if (condition)
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }

      protected void Warning(bool condition, string message, params object[] data) {
         if (condition)
            Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }

      protected void Check(bool condition, string message = null) {
         if (!condition)
            throw new ApplicationException(message ?? "M4384-01: CHAT operation check.");
      }

      // Validation
      // ---------------------
      protected bool ShouldTrace(Exception error) {
         // Failures are traced when warnings are enabled, even if the summary is off.
         return _shouldtraceexplicit || ShowSummary || (error != null && ShowWarnings);
      }

      protected void SetShouldTrace() {
         _shouldtraceexplicit = true;
      }

      protected void TraceResult(ChatCommand command, Exception error, string tag, string affix = null, LogSeverity defaultseverity = LogSeverity.debug) {
         // An error raises the severity to warning whatever defaultseverity is. The
         // CommandName/ActionCode pair is padded to 36 characters, and the originator, the outcome
         // and the affix are appended only when present.
         Log.Create(error == null ? defaultseverity : LogSeverity.warning).
            WithHeader(tag + ": CHAT operation " + (CommandName + "/" + ActionCode).PadRight(36) + (command.OriginatorTag == null ? "" : (" from " + command.OriginatorTag)) + (error != null ? (" failed [" + error.GetType().Name + "]") : " completed") + (affix != null ? (" " + affix) : null) + ":").
            WithFormattedData(command).
            WithFormattedData(Context.Result).
            WithExceptionData(error).
            Submit();
      }

      IAONDAVObject ValidateInfo() {
         // A direct cast, so a non-null object that is not an IAONDAVObject throws
         // InvalidCastException.
         var info = (IAONDAVObject)Server.FileSystem.GetSingle(Path);

         Trace(ShowValidation, "M4383-71: using info [" + info + "].");

         return info;
      }

      private IDashboardManager ValidateDashboardManager() {
         IDashboardManager dashboard;
         // When the service is missing, a warning is logged and null is returned;
         // ReportToDashboard checks for that null.
         if (Collections.TryGetService<IDashboardManager>(out dashboard))
            Trace(Verbose, "M4958-15: using dashboard manager [" + dashboard + "].");
         else
            Warning(true, "W4975-04: dashboard manager unavailable.");

         return dashboard;
      }
      private string GetURIScheme(string argument) {
         // Matches word characters followed by a colon at the start of the string.
         // "chat:message-drafts" gives "chat:", while "@/x" gives an empty string because @ is not
         // a word character.
         var rex = new Regex(@"^[\w]+\:");
         var m = rex.Match(argument);
         return m.Success ? m.Value : string.Empty;
      }

      private string TranslateChatURI(string argument) {
         string result;
         switch (argument) {
            case "message-drafts":
               // Only "message-drafts" is recognised. It maps to a new random file name under the
               // drafts folder, and because Path is cached, one operation keeps a single name.
               result = @"@/messages/drafts/" + PublicationOperations.CreateRandomFileName();
               break;
            default:
               throw new NotSupportedException("E4543-05: chat URI " + argument.Quote() + " was not supported.");
         }

         return result;
      }

      private string[] ValidatePath() {
         string[] ret;
         // A null, empty or whitespace logical path gives an empty segment array.
         if (!string.IsNullOrWhiteSpace(_logicalpath)) {
            var location = _logicalpath;

            var scheme = GetURIScheme(location);
            // The scheme is cut off before dispatch, so "dorleria:@/x" and "@/x" parse to the same
            // path.
            location = location.Substring(scheme.Length);
            switch (scheme) {
               case "" :
               case "dorleria:" :
               break;
               case "chat:":
                  location = TranslateChatURI(location);
               break;
               default:
                  throw new NotSupportedException("E4543-03: URI scheme " + scheme.Quote() + " was not supported.");
            }
                        
            // Only paths with no scheme, "dorleria:" or a translated "chat:" location reach the parser;
            // any other scheme has already thrown.
            ret = PathBuilder.Parse(location).ToArray();
         }
         else
            ret = new string[] { };

         Trace(ShowValidation, "M4383-11: using workspace-uri " + ret.ToRootedPath().Quote() + ".");

         return ret;
      }

      protected string ValidateTemplate(string argument) {
         // Trimming keeps a null template null rather than turning it into an empty string.
         argument = argument?.Trim();

         return argument;
      }

      private ManifestTemplateXmlDocument ValidateTemplateDOM() {
         return ManifestTemplateXmlDocument.OpenTemplate(Template);
      }

      private async Task<IManifestEntry> ValidateManifestEntry() {
         return await ManifestCache.GetEntry(Path);
      }
      protected virtual ISecurityContext ValidateSecurity() {
         return Collections.DefaultSecurity;
      }

      // ---------------------
      protected virtual IRepositoryLocator ValidateRepository(string location) {
         // A blank location yields null, so callers can fall back to a default repository.
         return string.IsNullOrWhiteSpace(location) ? null : RM.GetRepositoryLocator(location);
      }

      // Service Operations
      // ---------------------
      protected void SetLogicalPath(string uri) {
         _logicalpath = uri;
      }

      protected void SetTemplate(string template) {
         _giventemplate = template;
      }

      protected async Task<IManifestEntry> GetManifestEntry() {
         return await Manifest;
      }

      protected void AddResult(object result) => Context.AddResult(result); 

      protected async Task<MountTableRecord> GetCollectionMountRecord(string colluri) {
         MountTableRecord result = null;

         // Without a mount manager service, no record is returned and the caller treats the URI as
         // not in the mount table.
         var mountmanager = Collections.TryGetService<IMountManager>();
         if (mountmanager != null) {
            var query = new MountTableQuery() { CollectionURI = colluri };
            var records = await mountmanager.ReadMountRecords(query);

            // Only the first matching record is used if several come back.
            result = records.FirstOrDefault();
         }

         return result;
      }

      protected async Task<CollectionStatus> GetCollectionStatus(string colluri, IRepositoryLocator repository = null) {
         // A null repository argument falls back to the collections' default; if that is also null
         // the call throws before any lookup.
         repository = repository ?? Collections.DefaultRepository;
         if (repository == null)
            throw new ArgumentException("E4942-11: repository required.");

         // Normalize collection URI argument.
         colluri = CollectionUriValidator.NormalizeCollectionURI(colluri, false).ToString();

         // For this operation, we want to know if the given URI is some mount record.
         MountTableRecord mountrecord = await GetCollectionMountRecord(colluri);

         var result = new CollectionStatus();
         result.CollectionURI = colluri;

         // We also want to know if there's a mounted collection at given URI.
         ICollectionManagerEntry entry = Collections.OpenCollectionURI(colluri);
         MountState mountstate;
         // The cases are checked in order: a ready mounted collection, then a mount record, then
         // security at the repository. The first that applies sets the state and the DbgFlow tag.
         if (entry != null && entry.IsReady) {
            // A mounted collection was found.

            mountstate = MountState.Mounted;
            result.DbgFlow = "collection-mounted";
            result.IsMounted = true;
            result.MountPath = entry.PresentationPath.ToRootedPath();
            result.ActorUserName = entry.Security?.UserName;
            result.IsInMountTable = mountrecord != null;

            // Obtain the presentation model to expose ACL and descriptors.
            var mentry = await ManifestCache.GetEntry(entry.PresentationPath);
            var model = PresentationFactory.GetModel(mentry);
            result.ACL = model.AccessControl;
            var manifest = mentry.Manifest;
            if (manifest != null) {
               result.ManifestKind = manifest.ManifestKindText;
               result.DisplayName = manifest.DisplayName;
               result.Description = manifest.Description;
            }
         }
         else
         {
            // There's no mounted collection.
            if (mountrecord != null) {
               // We have a mount record for the given URI, but the collection was not mounted.
               mountstate = mountrecord.MountState;

               result.DbgFlow = "collection-known";
               // Here IsMounted comes from the record's stored state, even though no ready
               // collection was found at the URI.
               result.IsMounted = mountrecord.MountState == MountState.Mounted;
               result.ActorUserName = mountrecord.ActorUserName;
               result.MountPath = mountrecord.MountPath;
               result.IsInMountTable = true;
               result.ManifestKind = mountrecord.ManifestKind;
               result.DisplayName = mountrecord.DisplayName;
               result.Description = mountrecord.Description;

            } else {
               // We don't have a mount record for the given URI.
               // We still want to know if there exists a security at the repository for that URI.

               ICollectionSecurity colsec = null;
               // A FileNotFoundException counts as no security. Any other exception propagates out
               // of GetCollectionStatus.
               try {
                  colsec = await DORLERIASecurityOperations.AcquireCollectionSecurity(Security, colluri, repository, false);
               }
               catch (System.IO.FileNotFoundException) {
                  // colsec remains null.
               }

               if (colsec != null) {
                  // Yes, we have security. But no mount record.

                  result.DbgFlow = "collection-has-security";
                  mountstate = MountState.Available;
               } else {
                  // No, we don't have security.

                  result.DbgFlow = "collection-not-found";
                  mountstate = MountState.Unavailable;
               }
            }
         }

         result.State = mountstate;

         return result;
      }

      protected async Task<CollectionInfo> GetContainingCollection(string[] path = null) {
         var result = new CollectionInfo() ;

         path = path ?? Path;
         // RelativePath is what remains after the collection's presentation path. For example,
         // path @/a/b/c inside a collection at @/a gives b/c.
         var entry = Collections.OpenCollection(path, true);
         result.Entry = entry;
         result.RelativePath = path.Skip(entry.PresentationPath.Length).ToArray();

         var mentry = await ManifestCache.GetEntry(entry.PresentationPath);
         result.Manifest = mentry.Manifest;

         return result;
      }

      protected class CollectionInfo
      {
         public ICollectionManagerEntry Entry;

         public string[] RelativePath;

         public IPublicationManifest Manifest;
      }

      protected void ReportToDashboard(ItemUsageEvent code) {
         // Reading Dashboard triggers the lazy lookup; without a dashboard manager the report is
         // silently dropped.
         var dashboard = Dashboard;
         if (dashboard != null) {
            var report = new ItemUsageReport() {
               URI = this.Path.ToRootedPath(),
               Event = code
            };
            dashboard.ReportItemUsage(report);
         }
      }

      protected async Task DecoratePathSegmentList(ChatPathSegmentList argument) {
         var decorator = new PathSegmentListDecorator(ManifestCache);
         await decorator.Decorate(argument);
      }
            
      /// <summary>
      /// Only an DORLERIAWorkspace that offers a publication manager can supply the cache. With nothrow
      /// set, the method returns null instead of throwing.
      /// </summary>
      protected SiteInfoCache GetSiteInfoCache(bool nothrow = false) {
         SiteInfoCache siteinfocache;
         var workspace = Collections as DORLERIAWorkspace;
         IPublicationManager publications;
         if (workspace != null && workspace.TryGetService(out publications))
            siteinfocache = workspace.GetExtension(c => new SiteInfoCache(publications));
         else  if (nothrow)
            siteinfocache = null;
         else
            throw new NotSupportedException("E4872-08: workspace required.");

         return siteinfocache;
      }

      // IInstructionContext
      // ---------------------
      ICertificateManager IInstructionContext.Certificates => Collections.Certificates;
      ICollectionManager IInstructionContext.Collections => Collections;
      /// <summary>
      /// These fixed values describe a silent, non-interactive context whose workspace already
      /// exists.
      /// </summary>
      bool IInstructionContext.IsInteractiveShell => false;
      bool IInstructionContext.IsSilent => true;
      bool IInstructionContext.IsWorkspaceCreated => true;

      bool IInstructionContext.WasTerminated { get; set; }

      DORLERIAShellProgram IInstructionContext.Parent => throw new NotSupportedException("E4528-05: TODO: bad [DORLERIAShellProgram] reference.");

      IAONProtectionService IInstructionContext.Protection => Collections.Protection;

      IFileSystemProjector IInstructionContext.GetProjector(bool local, bool nothrow, string colluri, string mountpath) {
         // Only a workspace projector with no collection URI or mount path is supported; every
         // other combination throws.
         if (colluri != null || mountpath != null)
            throw new NotSupportedException("E5120-17: @GetProjector: unsupported parameters.");

         IFileSystemProjector projector;
         if (!local)
            projector = new DORLERIAWorkspaceProjector(Collections);
         else
            throw new NotSupportedException("E4528-07: local file-system not supported.");

         return projector;
      }

      IFileSystemReplication IInstructionContext.GetReplication() {
         throw new NotSupportedException();
      }

      IRepositoryLocator IInstructionContext.GetRepository(string uri, bool required) {
         IRepositoryLocator repository;
         // A null URI selects the collections' default repository. Otherwise the URI is resolved
         // through the RepositoryManager singleton.
         if (uri == null)
            repository = Collections.DefaultRepository;
         else
            repository = RepositoryManager.Instance.GetRepositoryLocator(uri);

         if (required && repository == null)
            throw new ArgumentException("E4959-08: repository required.");

         return repository;
      }

      void IInstructionContext.SetSecurity(ShellSecurityParameters sp) {
         throw new NotSupportedException();
      }

      void IInstructionContext.SetSecurity(ISecurityContext security) {
         // This replaces the shared default security on the collections. Security keeps the value
         // it cached on first read, so later changes are not seen through that property.
         Collections.DefaultSecurity = security;
      }

      void IInstructionContext.SetTraceFlags(bool enable, params string[] flags) {
      }

      ISecurityContext IInstructionContext.GetSecurity(string username, bool required) {
         ISecurityContext result;
         // A null user name returns the default security. Otherwise the context is looked up by
         // name among the certificates.
         if (username == null)
            result = Collections.DefaultSecurity;
         else
            result = Collections.Certificates.LookupContext(username, false);

         if (required && result == null)
            throw new ArgumentException("E4959-07: security context required.");

         return result;
      }

      void IInstructionContext.Print(string text, LogSeverity severity) {
         if (!string.IsNullOrWhiteSpace(text)) {
            // A zero severity maps to network, so callers can pass the default value.
            severity = severity == 0 ? LogSeverity.network : severity;
            Log.Create(severity).WithHeader(text).Submit();
         }
      }

      string IInstructionContext.GetURI(PathSpecModel pathspec) {
         throw new NotSupportedException();
      }

      IRepositoryAccessContext IInstructionContext.GetRAC(ISecurityContext security) {
         throw new NotSupportedException();
      }

      string IInstructionContext.ReadPasswordFromConsole(string prompt) {
         throw new NotSupportedException();
      }

      void IInstructionContext.SetRepository(IRepositoryLocator repository) {
         Collections.DefaultRepository = repository;
      }

// ---------------------
#region Service Transformers
      // This is a list of well-known folder paths designated for contacts.
      protected static readonly string[] ContactsPath = new string[] {"@", "contacts"};

      protected DORLERIA.Publications.SharingGroup ConvertToSharingGroup(AccessControlCollection acl) {
         // Each access control entry becomes one participant, carrying its user name and its
         // converted role.
         var result = new SharingGroup().
            WithParticipants(from a in acl.Entries select ConvertParticipant(a)) ;
         return result;
      }

      protected DORLERIA.Publications.Data.SharingParticipant ConvertParticipant(AccessControlEntry a) {
         return new DORLERIA.Publications.Data.SharingParticipant(a.UserName, ConvertToParticipantRole(a));
      }

      protected DORLERIA.Publications.SharingRole ConvertToParticipantRole(AccessControlEntry a) {
         SharingRole result;
         var role = a.Permission;
         // Recipient, read and owner map directly. Any other permission, for example write,
         // becomes Contributor and logs a warning naming the original value.
         switch (role) {
         case "recipient":
            result = SharingRole.Recipient;
         break;
         case "read" : 
            result = SharingRole.Reader;
         break;
         case "owner" : 
            result = SharingRole.Owner;
         break;
         default :
            result = SharingRole.Contributor;
            Warning(true, $"R4545-07: @ConvertToParticipantRole: {role} => {result} defaulted.");
         break;
         }

         return result;
      }

      protected static NotificationIndication ConvertNotification(INotificationInfo info) {
         var result = new NotificationIndication() {
            Kind = info.Kind,
            Instance = info.Instance,
            Content = info.Content,
            EventTime = info.EventTime,
            ReceiptStatus = info.Status.ToString(),
            Actions = new List<object>(),
            Parameters = info.Parameters
         };
         // The notification's own actions, when present, come first. NotificationReceived is
         // always appended last.
         if (info.Actions != null)
            result.Actions.Add(new ActionCommandIDList() { SList = info.Actions } );
         result.Actions.Add(new ActionCommandIDList() { SList = "NotificationReceived" } );
                              

         var header = info.Header;
         // With no header, a placeholder naming the notification kind is used and Body is left
         // unset.
         if (header != null) {
            result.Header = header;
            result.Body = info.Body;
         }
         else
            result.Header = "{CHAT.R.Notification.Unknown} <b>" + info.Kind + "</b>";

         return result;
      }
#endregion
   }
}
