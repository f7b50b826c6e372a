/*
 * Builds a publication manifest and the change set to publish with it, from a working directory or
 * file-system projector, include files, in-memory overlay files and settings made through
 * properties and With methods. Derived values (working context, include files, template, manifest
 * to publish, logo, repositories, participants, content type, change set, services) are held in
 * Lazy fields that are rebuilt on the next read after an invalidation. Setting the projector or
 * working directory resets everything, including include files, while most other setters reset
 * only the template and the values derived from it. The template is read from the manifest file
 * when it exists, otherwise created for Kind, and then filled per kind. The change set and Save
 * both start from that template: the change set gathers the logo, the main content and the HTML
 * pages they link to, and Save writes a manifest and includes into the working directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Converters;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Manifest.Builder;
using DORLERIA.Namespaces;
using Presentation.PHTML;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Newtonsoft.Json.Linq;
using DORLERIA.Repositories;
using DORLERIA.Configuration;

namespace DORLERIA.Shell
{
   /// <summary>
   /// Raw inputs are kept in the "given" fields and never changed by validation, so every Lazy
   /// factory can be rerun from them after an invalidation.
   /// </summary>
   public class DORLERIAManifestBuilder : IPublicationSource
   {
      private global::Security.Context.ISecurityContext _givenauthor = null;
      private Lazy<WorkingContext> _workingcontext;
      private Lazy<IPublicationManifestTemplate> _template;
      private Lazy<IPublicationManifest> _manifesttopublish;
      private Lazy<ChangeSet> _changeset;
      private Lazy<string> _contenttype;
      private string _givenworkingdirectory;
      private IFileSystemProjector _givenprojector;
      private Lazy<IncludeFiles> _includefiles;
      /// <summary>
      /// Overlay files keyed by the path they were registered under; OpenFile looks here before any
      /// projector, so an overlay hides a file of the same path.
      /// </summary>
      private readonly Dictionary<string, OverlayFile> _overlays;
      private readonly List<ChangeSet> _includechangesets;
      private readonly Dictionary<string, string> _properties;
      private string _displayname = null;
      private string _description = null;
      private readonly OrderedSet<string> _keywords;
      private ManifestKind _manifestkind;
      /// <summary>
      /// SHA-256 of the manifest file as read by CreateTemplate; null means the current template
      /// was not loaded from a file.
      /// </summary>
      private byte[] _manifestoriginaldigest = null;
      /// <summary>
      /// Compared by content through ByteArrayComparer, so adding two arrays with equal bytes keeps
      /// one anchor.
      /// </summary>
      private readonly HashSet<byte[]> _anchors;
      private readonly HashSet<IRepositoryLocator> _givenrepositories;
      private Lazy<IRepositoryLocator[]> _repositories;
      private string _publicationidentifier;
      private Lazy<SharingGroup> _participants;
      private SharingGroup _givenparticipants;
      private PublicationResult[] _existingpublications = null;
      private Lazy<ServiceDescriptor[]> _services;
      private readonly List<ServiceDescriptor> _givenservices;
      private Lazy<string> _logouri;
      private string _givenlogouri;

      /// <summary>
      /// Setting the author rebuilds the template because the author fills Author, UPN and
      /// certificate overlays.
      /// </summary>
      public global::Security.Context.ISecurityContext Author {
         get { return _givenauthor; }
         set { _givenauthor = value; InvalidateTemplate(); }
      }

      /// <summary>
      /// True when the template came from a manifest file or a projector is available to write one.
      /// </summary>
      public bool CanManifestBeSaved { get { return this.WasManifestLoaded || Projector != null; } }

      public ChangeSet ChangeSet {
         get { return _changeset.Value; }
      }

      public ICollectionManager Collections { get; private set; }
      
      public string CollectionTemplate {
         get { return Template.GetPropertyText("CollectionTemplate"); }
      }

      public string CollectionURI { get; private set; }

      public string ContentType {
         get { return _contenttype.Value; }
      }

      public string Description {
         get { return _description; }
         set { _description = value; InvalidateTemplate(); }
      }

      public string DisplayName {
         get { return _displayname; }
         set { _displayname = value; InvalidateTemplate(); }
      }

      public bool EnableComments { get; set; }
      
      /// <summary>
      /// Replaced by InvalidateWorkingContext, so include files added before Projector or
      /// WorkingDirectory is set are lost; set those first.
      /// </summary>
      public IncludeFiles IncludeFiles {
         get { return _includefiles.Value; }
      }

      public bool IsPublicationRequired {
         get { return GetIsPublicationRequired(); }
      }

      /// <summary>
      /// Assigning replaces the whole keyword set, unlike SetKeywords, which appends.
      /// </summary>
      public IEnumerable<string> Keywords {
         get { return _keywords; }
         set { _keywords.Clear(); _keywords.AddRange(value); InvalidateTemplate(); }
      }

      /// <summary>
      /// Reading returns the include-file name produced by ValidateIncludeFile, not the URI that
      /// was set.
      /// </summary>
      public string LogoURI {
         get { return _logouri.Value; }
         set { _givenlogouri = value; InvalidateTemplate(); }
      }

      public string MessageIntent { 
         get; 
         set; 
      }

      public string ManifestFile {
         get;
         set;
      }

      public ManifestKind Kind {
         get { return _manifestkind; }
         set { _manifestkind = value; InvalidateTemplate(); }
      }

      public IFileSystemProjector LocalFileSystem {
         get;
         set;
      }

      public IPublicationManifest ManifestToPublish {
         get { return _manifesttopublish.Value; }
      }

      /// <summary>
      /// The full template, including AccessControl and Publications, which ManifestToPublish
      /// leaves out.
      /// </summary>
      public IPublicationManifest ManifestToCapture {
         get { return Template; }
      }

      /// <summary>
      /// Reading goes through the working context, so it returns the projector built from a file
      /// URI when none was assigned.
      /// </summary>
      public IFileSystemProjector Projector {
         get {
            return WC.Projector;
         }
         set {
            SetProjector(value);
         }
      }

      public bool ParticipantNotificationRequired {
         get { return ManifestKindClassifier.IsNotificationRequired(this.Template.Template); }
      }

      public DateTime PublicationDate {
         get;
         set;
      }

      public string PublicationIdentifier {
         get {
            return _publicationidentifier;
         }
         set {
            SetPublicationIdentifier(value);
         }
      }

      /// <summary>
      /// Template publications come first, followed by any set through SetPublications.
      /// </summary>
      public IEnumerable<PublicationResult> Publications {
         get {
            return Template.Publications.Concat(_existingpublications ?? new PublicationResult[0]);
         }
      }

      public IEnumerable<PublicationReference> References {
         get;
         set;
      }

      public IEnumerable<IRepositoryLocator> Repositories {
         get { return _repositories.Value; }
      }

      public IEnumerable<ServiceDescriptor> Services {
         get { return _services.Value; }
      }

      public SharingGroup Sharing {
         get { return _givenparticipants; }
         set { _givenparticipants = value; }
      }

      protected IPublicationManifestTemplate Template {
         get { return _template.Value; }
      }

      /// <summary>
      /// Reading Template first is what sets the digest; right after an invalidation this is false
      /// until the template is rebuilt.
      /// </summary>
      public bool WasManifestLoaded {
         get { return _manifestoriginaldigest != null; }
      }

      protected WorkingContext WC {
         get {
            return _workingcontext.Value;
         }
      }

      /// <summary>
      /// The getter returns the URI composed by the working context (projector URI plus relative
      /// path), which may differ from the string that was set, and null when no projector is
      /// available.
      /// </summary>
      public string WorkingDirectory {
         get {
            return GetWorkingDirectory();
         }
         set {
            SetWorkingDirectory(value);
         }
      }

      public IFileSystemProjector WorkspaceProjector {
         get; 
         private set;
      }

      /// <summary>
      /// Invalidate only creates the Lazy factories; nothing is read or validated until a derived
      /// property is first used.
      /// </summary>
      public DORLERIAManifestBuilder() {
         _anchors = new HashSet<byte[]>(new ByteArrayComparer());
         _givenrepositories = new HashSet<IRepositoryLocator>();
         _overlays = new Dictionary<string, OverlayFile>();
         _properties = new Dictionary<string, string>();
         _givenservices = new List<ServiceDescriptor>();
         _includechangesets = new List<ChangeSet>();
         _keywords = new OrderedSet<string>();

         Invalidate();
      }

      public override string ToString() {
         return GetType().Name;
      }

      protected bool ShowValidation {
         get {
            return ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestBuilderValidationTraceFlag));
         }
      }

      protected bool Verbose {
         get {
            return ClassTrace.IsTraceEnabled(typeof(DORLERIAManifestBuilder));
         }
      }

      /// <summary>
      /// The header pads the builder's name to 30 characters so log lines align.
      /// </summary>
      protected void Trace(bool condition, string message, params object[] data) {
         if(condition) {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
         }
      }

      protected void Warning(bool condition, string message, params object[] data) {
         if(condition) {
            Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
         }
      }

      public string ToDebugString() {
         return StringExtensions.ToSeparatorList(new string[] { Template.ToDebugString(), ChangeSet.ToDebugString() }, "\n");
      }

      private void Check(bool condition, string message) {
         if(!condition) {
            throw new ApplicationException(message ?? "E4514-18: manifest builder check.");
         }
      }

      private void Invalidate() {
         InvalidateWorkingContext();
      }

      /// <summary>
      /// Include files depend on the working projector, workspace projector and relative path, so
      /// they are reset together with the working context and then everything derived from the
      /// template.
      /// </summary>
      private void InvalidateWorkingContext() {
         _workingcontext = new Lazy<WorkingContext>(ValidateWorkingContext);
         _includefiles = new Lazy<IncludeFiles>(() => ValidateIncludeFiles());
         InvalidateTemplate();
      }

      private IncludeFiles ValidateIncludeFiles() {
         var result = new IncludeFiles();

         result.RelativePath =  WC.RelativePath;
         result.WorkingDirectory = WorkingDirectory;
         result.Working = Projector;
         result.Workspace = WorkspaceProjector;
         result.LocalFileSystem = this.LocalFileSystem;
         return result;
      }

      /// <summary>
      /// Clearing the digest here keeps WasManifestLoaded in step with the template that will be
      /// rebuilt. Each dependent Lazy is recreated so it re-reads the new template.
      /// </summary>
      private void InvalidateTemplate() {
         _manifestoriginaldigest = null;
         _template = new Lazy<IPublicationManifestTemplate>(ValidateTemplate);
         _manifesttopublish = new Lazy<IPublicationManifest>(ValidateManifestToPublish);
         _logouri = new Lazy<string>(() => ValidateIncludeFile(_givenlogouri));
         InvalidateRepositories();
         InvalidateParticipants();
         InvalidateContentType();
         InvalidateChangeSet();
         InvalidateServices();
      }

      private void InvalidateServices() {
         this._services = new Lazy<ServiceDescriptor[]>(() => ValidateServices().ToArray());
      }

      private void InvalidateChangeSet() {
         _changeset = new Lazy<ChangeSet>(ValidateChangeSet);
      }

      private void InvalidateContentType() {
         _contenttype = new Lazy<string>(ValidateContentType);
      }

      private void InvalidateRepositories() {
         _repositories = new Lazy<IRepositoryLocator[]>(() => ValidateRepositories().ToArray());
      }

      private void InvalidateParticipants() {
         _participants = new Lazy<SharingGroup>(ValidateParticipants);
      }

      /// <summary>
      /// Schema validation runs before anything is collected, so an invalid template fails here.
      /// Builds on the filtered ManifestToPublish, adds included change sets in the order given,
      /// then every include file's element. For PublicationFrame it also adds the current contents
      /// of the working directory read through the projector. Collected contents whose file name is
      /// not among the include files only produce a warning.
      /// </summary>
      private ChangeSet ValidateChangeSet() {
         Template.ValidateSchema();
         ChangeSet result;
         var builder = new PublicationChangeSetBuilder(this.ManifestToPublish);
         var contents = CollectContents();

         foreach(var content in contents) {
            var filename = Path.GetFileName(content);

            if(!IncludeFiles.Contains(filename)) {
               Warning(true, "E4957-16: content " + filename.Quote() + " was not included.");
            }
         }

         foreach(var cset in _includechangesets) {
            builder = builder.WithElementsOf(cset);
         }

         Trace(ShowValidation, "M4957-14: collect " + IncludeFiles.Count + " include files ...");

         foreach(var ifile in IncludeFiles.Files) {
            builder = builder.WithContent(ifile.Element);
         }

         switch(this.Kind) {
            case ManifestKind.PublicationFrame: 
               builder = builder.WithElementsOf(this.Projector.IO.Read(new ReadOptions(WC.RelativePath)));
               break;
         }
         
         result = builder.Result;
         Trace(ShowValidation, "M4956-03: manifest [" + Kind + "] change-set:", result.ToDebugString());
         return result;
      }

      private IPublicationManifestTemplate ValidateTemplate() {
         var result = CreateTemplate();

         result = PopulateTemplate(result);
         Trace(ShowValidation, "M4511-11: using manifest template " + result.Template + ":", result.ToDebugString(), Log.GetStackTrace());
         return result;
      }

      /// <summary>
      /// Given projector and no directory: relative path null. Given projector and relative
      /// directory such as "docs/site": relative path parsed from it. Given projector and absolute
      /// URI: error. No projector and a file URI: a local projector rooted at its LocalPath. Any
      /// other scheme, or a relative directory without a projector: error. Neither set: an empty
      /// context whose IsAvailable is false.
      /// </summary>
      private WorkingContext ValidateWorkingContext() {
         var result = new WorkingContext();
         Uri wduri;

         if(!string.IsNullOrEmpty(_givenworkingdirectory)) {
            if(!Uri.TryCreate(_givenworkingdirectory, UriKind.RelativeOrAbsolute, out wduri)) {
               throw new ArgumentException("E4510-31: bad working directory.");
            }
         } else {
            wduri = null;
         }

         if(_givenprojector != null) {
            result.Projector = _givenprojector;
            if(null == wduri) {
               result.RelativePath = null;
            } else if(!wduri.IsAbsoluteUri) {
               result.RelativePath = PathBuilder.Parse(wduri.ToString()).ToPath();
            } else {
               throw new ArgumentException("E4510-32: relative URI expected.");
            }
         } else if(null != wduri) {
            if(wduri.IsAbsoluteUri) {
               switch(wduri.Scheme) {
                  case "file":
                     result.Projector = new LocalFileSystemProjector(wduri.LocalPath);
                     break;
                  default:
                     throw new ArgumentException("E4506-06: URI scheme " + wduri.ToString().Quote() + " was not supported.");
               }
            } else {
               throw new ArgumentException("E4510-33: relative URI expected.");
            }
         }

         if(result.IsAvailable) {
            Trace(ShowValidation, "M4506-05: using projector " + result.GetURI().Quote() + ".");
         }
         return result;
      }

      private string ValidateContentType() {
         string result;
         
         result = PublicationOperations.GetManifestRepositoryContentType(this.Template.Template);
         Trace(ShowValidation, "M4506-08: using content-type " + result.Quote() + ".");
         return result;
      }

      /// <summary>
      /// The clone leaves out the properties DefaultPropertyFilter rejects, so volatile data is not
      /// part of what is published.
      /// </summary>
      private IPublicationManifest ValidateManifestToPublish() {
         IPublicationManifestTemplate result;
         
         result = XmlManifestFactory.Clone(this.Template, SelectPropertyFilter());
         return result;
      }

      /// <summary>
      /// Repositories already bound to earlier publications of this template are kept, so
      /// republishing reaches them again even when none are given; the hash set removes any
      /// repository present in both sources.
      /// </summary>
      private IEnumerable<IRepositoryLocator> ValidateRepositories() {
         HashSet<IRepositoryLocator> result;
         var existingRepositories = // repositories associated with publications previously sent ..
            Template
            .Publications
            .SelectMany(p => p.Bindings.Select(b => b.RepositoryURI))
            .Distinct()
            .Select(r => RepositoryManager.Instance.GetRepositoryLocator(r))
            .ToList();
         
         result = existingRepositories.Concat(_givenrepositories).ToHashSet(); // add repositories specified by the argument

         Trace(ShowValidation, "M4523-07: using repositories: " + result.Select(r => r.Location).ToSeparatorList());
         return result;
      }

      private SharingGroup ValidateParticipants() {
         SharingGroup result = new SharingGroup()
         .WithGroup(this.Sharing)
         .WithParticipants(this.Template.Participants);
         return result;
      }

      /// <summary>
      /// The dictionary keeps the last descriptor given for each ServiceKind; two descriptors of
      /// kind "chat" leave only the second.
      /// </summary>
      private IEnumerable<ServiceDescriptor> ValidateServices() {
         var result = new Dictionary<string, ServiceDescriptor>();

         foreach(var s in this._givenservices) {
            result[s.ServiceKind] = s;
         }
         return result.Values;
      }

      /// <summary>
      /// Registers the URI as an include file and returns the name the include file list assigned;
      /// a null URI yields null and adds nothing.
      /// </summary>
      private string ValidateIncludeFile(string uri) {
         IncludeFile element;
         string result = null;
         
         if(uri != null) {
            element = IncludeFiles.Add(uri, IncludeDisposition.Unspecified);
            result = element.Name;
            Trace(ShowValidation, "M4957-12: using include file " + result.Quote() + " <- " + uri.Quote());
         }
         return result;
      }

      /// <summary>
      /// Overlay streams are returned as they are and rewound, so a stream read once can be read
      /// again; for other paths the projector chosen by TryOpenFile opens the file. The caller owns
      /// and disposes a projector stream.
      /// </summary>
      private Stream OpenFile(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read) {
         Trace(Verbose, "R4957-17: open file " + path + " ...");
         Stream result;
         OverlayFile overlay;
         FileStatus fileStatus;

         if(_overlays.TryGetValue(path, out overlay)) {
            result = overlay.Content;
         } else if((fileStatus = TryOpenFile(path)) is var f && ((f?.Projector)!=null)) {
            result = f.Projector.OpenFile(f.RelativePath, mode, access);
         } else {
            throw new FileNotFoundException("E4514-02: file " + path.Quote() + " was not found.");
         }
         result.Position = 0;
         return result;
      }

      /// <summary>
      /// An include file counts as existing even when no projector has it; otherwise the path must
      /// resolve to a change of kind file.
      /// </summary>
      private bool ExistsFile(string path) {
         bool result;

         if(this.IncludeFiles.Contains(path)) {
            result = true;
         } else {
            FileStatus status;
            result = (null != (status = TryOpenFile(path)))
               ? status.Change?.Kind == DORLERIA.Changes.Template.file
               : false;
         }
         return result;
      }

      /// <summary>
      /// Local paths inside the working directory go to the working projector with the relative
      /// path prefixed; other local paths go to the workspace projector unchanged. When the needed
      /// projector is missing the status is returned without a projector or change, which OpenFile
      /// treats as not found. Non-local URIs throw.
      /// </summary>
      private FileStatus TryOpenFile(string path) {
         var result = new FileStatus();
         var uri = new UriDiscriminator(path, this.WorkingDirectory);

         if(uri.IsLocal) {
            result.FromWorkspace = !uri.InWorkingDirectory;
            if(!result.FromWorkspace) {
               var projector = this.WC.Projector;

               if(projector != null) {
                  result.Projector = projector;
                  result.RelativePath = this.WC.GetProjectorPath(path);
                  result.Change = projector.Stats(result.RelativePath);
               }
            } else {
               var projector = WorkspaceProjector;

               if(projector != null) {
                  result.Projector = projector;
                  result.RelativePath = path;
                  result.Change = projector.Stats(path);
               } else {
                  Warning(true, "W4545-12: workspace unavailable, path " + path.Quote() + " could not be resolved.");
               }
            }
         } else {
            throw new NotImplementedException("R4957-07: argument " + uri.URI.ToString().Quote() + " was not supported.");
         }
         return result;
      }

      private string GetURI(string path) {
         return WC.GetURI(path);
      }

      /// <summary>
      /// The collection URI is written into the template by the private-folder, sharing and message
      /// populators, so the template is rebuilt.
      /// </summary>
      public DORLERIAManifestBuilder WithCollectionURI(string colluri) {
         this.CollectionURI = colluri;
         this.InvalidateTemplate();
         return this;
      }

      /// <summary>
      /// Blank or null arguments are ignored.
      /// </summary>
      public DORLERIAManifestBuilder WithIncludeFile(string argument, IncludeDisposition disposition = IncludeDisposition.Unspecified) {
         if(!string.IsNullOrWhiteSpace(argument)) {
            IncludeFiles.Add(argument, disposition);
         }

         return this;
      }

      public DORLERIAManifestBuilder WithIncludeFiles(IEnumerable<string> arguments, IncludeDisposition disposition = IncludeDisposition.Unspecified) {
         if(arguments != null) {
            foreach(var a in arguments) {
               WithIncludeFile(a, disposition);
            }
         }

         return this;
      }

      /// <summary>
      /// Change sets are merged in ValidateChangeSet in the order they were added.
      /// </summary>
      public DORLERIAManifestBuilder WithChangeSet(ChangeSet cset) {
         if(cset != null) {
            _includechangesets.Add(cset);
         }
         return this;
      }

      public DORLERIAManifestBuilder WithLogoURI(string argument) {
         this._givenlogouri = argument;
         return this;
      }

      /// <summary>
      /// The byte array is wrapped in a MemoryStream and kept as the overlay content.
      /// </summary>
      public DORLERIAManifestBuilder WithOverlayFile(string relativepath, byte[] content) {
         return WithOverlayFile(relativepath, new MemoryStream(content));
      }

      /// <summary>
      /// A later overlay on the same path replaces the earlier one, and the stream is also
      /// registered as include content under that path.
      /// </summary>
      public DORLERIAManifestBuilder WithOverlayFile(string relativepath, Stream content) {
         _overlays[relativepath] = new OverlayFile(content);
         IncludeFiles.Add(relativepath, content);
         return this;
      }

      /// <summary>
      /// Dictionary.Add throws if the name is already present, whereas SetPropertyText overwrites;
      /// a blank value removes the property. No invalidation happens here, so the value reaches a
      /// template only when it is next rebuilt.
      /// </summary>
      public DORLERIAManifestBuilder WithManifestPropertyText(string name, string value) {
         if(!string.IsNullOrWhiteSpace(value)) {
            _properties.Add(name, value);
         } else {
            _properties.Remove(name);
         }
         return this;
      }

      public DORLERIAManifestBuilder WithRepositories(IEnumerable<IRepositoryLocator> repositories) {
         foreach(var r in repositories) {
            WithRepository(r);
         }
         return this;
      }

      /// <summary>
      /// Null locators are skipped; duplicates collapse in the hash set.
      /// </summary>
      public DORLERIAManifestBuilder WithRepository(IRepositoryLocator repository) {
         if(repository != null) {
            _givenrepositories.Add(repository);
         }
         return this;
      }

      public DORLERIAManifestBuilder WithServices(IEnumerable<ServiceDescriptor> services) {
         if(services != null) {
            _givenservices.AddRange(services);
         }
         return this;
      }

      /// <summary>
      /// The workspace projector resolves paths outside the working directory; passing null removes
      /// it but keeps the previous Collections.
      /// </summary>
      public DORLERIAManifestBuilder WithWorkspace(ICollectionManager manager) {
         if(manager != null) {
            this.Collections = manager;
            this.WorkspaceProjector = new DORLERIAWorkspaceProjector(manager);
         } else {
            this.WorkspaceProjector = null;
         }
         return this;
      }

      /// <summary>
      /// Starts from the logo and main content URIs of the manifest to publish; these seed the link
      /// crawl.
      /// </summary>
      private HashSet<string> CollectContents() {
         HashSet<string> result = new HashSet<string>();
         IPublicationManifest manifest;
            
         manifest = this.ManifestToPublish;

         switch(manifest.Template) {
            default:
               var logo = manifest.GetPropertyText("LogoURI");

               if(logo != null) {
                  result.Add(logo);
               }

               var main = manifest.GetPropertyText("MainContentURI");

               if(main != null) {
                  result.Add(main);
               }
               result = PopulateContent(result).ToHashSet();
               break;
         }
         return result;
      }

      /// <summary>
      /// Breadth-first walk over relative content URIs: each must exist, HTML pages add their
      /// relative links to the queue when not yet seen, and each file is included inline unless
      /// already included. Because contents.Add returns false for a seen URI, a page linked from
      /// several places is processed once and link cycles end. Absolute URIs are only warned about
      /// and not yielded. Results appear only as the caller enumerates.
      /// </summary>
      private IEnumerable<string> PopulateContent(HashSet<string> contents) {
         var pending = new Queue<string>(contents);
         while(0 < pending.Count) {
            var ruri = pending.Dequeue();
            var ext = Path.GetExtension(ruri).ToLower();
            Uri uri;
            
            if(!Uri.TryCreate(ruri, UriKind.RelativeOrAbsolute, out uri)) {
               throw new ArgumentException("E4627-03: content argument " + ruri.Quote() + " was not an URI.");
            }

            Trace(true, "R4956-10: @PopulateContent " + uri);
            if(!uri.IsAbsoluteUri) {
               if(!ExistsFile(ruri)) {
                  throw new FileNotFoundException("E4506-08: content file " + ruri.Quote() + " was not found in " + WorkingDirectory.Quote() + ".");
               }

               switch(ext) {
                  case ".html":
                  case ".htm":
                     foreach(var luri in PopulateContentHtml(ruri)) {

                        if(contents.Add(luri)) {
                           pending.Enqueue(luri);
                        }
                     }
                     break;
               }

               if(!IncludeFiles.Contains(ruri)) {
                  IncludeFiles.Add(ruri, IncludeDisposition.Inline);
               }
               yield return ruri;
            } else {
               Warning(true, "W4627-04: content using absolute " + uri.Scheme.Quote() + " URI allowed:", uri.ToString());
            }
            uri = null;
         }
      }

      /// <summary>
      /// The page's links are rewritten by TranslateLink into a new stream, which becomes an
      /// overlay under the same path, so later reads and the published content use the rewritten
      /// HTML. The input stream is disposed here; for an HTML overlay it is replaced by the new
      /// one.
      /// </summary>
      private IEnumerable<string> PopulateContentHtml(string ruri) {
         using(var input = OpenFile(ruri, FileMode.Open, FileAccess.Read)) { 
            var outstream = new MemoryStream();
            var result = new PhtmlConverter().TranslateLinks(input, TranslateLink, outstream);
            var query = from e in result where e.IsRelative select e.URI.ToString();

            outstream.Position = 0;
            this.WithOverlayFile(ruri, outstream);
            return query;
         }
      }

      private string GetFileName(string relativepath) {
         return PathBuilder.Parse(relativepath).Last();
      }

      /// <summary>
      /// Relative links are reduced to the last element of their parsed path, flattening them to a
      /// file name; absolute links are kept and warned about.
      /// </summary>
      private string TranslateLink(LinkInfo info) {
         string result;
         Uri uri = info.URI;

         if(!uri.IsAbsoluteUri) {
            result = GetFileName(uri.ToString());
         } else {
            Warning(true, "W4627-12: found absolute URI " + uri.ToString().Quote() + ", allowed.");
            result = uri.ToString();
         }
         return result;
      }

      /// <summary>
      /// When the file exists its digest is taken first, then the stream is rewound before parsing.
      /// Overlay streams are not disposed, since OpenFile returns the same stream on later reads.
      /// Without a file, a new template of Kind is created unless Kind is UserManifest, which must
      /// come from a file; the error message depends on whether a projector was available.
      /// </summary>
      private IPublicationManifestTemplate CreateTemplate() {
         var mfile = ManifestFile ?? "manifest.xml";
         IPublicationManifestTemplate result;

         if(ExistsFile(mfile)) {
            var input = OpenFile(mfile, FileMode.Open, FileAccess.Read);
            try {
               _manifestoriginaldigest = input.ToSHA256();
               input.Position = 0;
               result = XmlManifestFactory.Read(input);
            } finally {
               if(!_overlays.ContainsKey(mfile)) {
                  input.Dispose();
               }
            }

            Trace(ShowValidation,"M4507-10: using manifest " + _manifestoriginaldigest.To20String() + " from file " + mfile.Quote() + ".");
         } else if(Kind != ManifestKind.UserManifest) {
            result = XmlManifestFactory.Create(this.Kind);
            Trace(ShowValidation, "M4507-10: using newly created template [" + result + "].");
         } else {
            if(WC.Projector != null) {
               throw new ArgumentException("E4506-03: manifest not does not exist; file " + mfile.Quote() + " was not found and no manifest-kind was specified.");
            }
            throw new ArgumentException("E4512-01: publication directory was not specified.");
         }
         return result;
      }

      /// <summary>
      /// Publication date is defaulted only for user manifests and messages, before the common
      /// properties are written so the default is included. Kind-specific filling follows, then
      /// main content. The identifier is copied back into the field directly, so after reading
      /// Template, PublicationIdentifier reflects one loaded from the file without a further
      /// invalidation.
      /// </summary>
      private IPublicationManifestTemplate PopulateTemplate(IPublicationManifestTemplate result) {
         switch(result.Template) {
            case ManifestKind.UserManifest: 
            case ManifestKind.Message:
               PublicationDate = PublicationDate == default(DateTime) ? UniqueTimeSource.GetUniqueTime() : PublicationDate;
               break;
         }

         result = PopulateTemplateDefault(result);

         switch(result.Template) {
            case ManifestKind.UserManifest:
               result = PopulateUserManifest(result);
               break;

            case ManifestKind.RepositoryManifest:
               result = PopulateRepositoryManifest(result);
               break;

            case ManifestKind.PublicationManifest:
               result = PopulatePublicationManifest(result);
               break;

            case ManifestKind.PrivateFolder:
               result = PopulatePrivateFolder(result);
               break;

            case ManifestKind.ChatConversation:
            case ManifestKind.SharedFolder:
            case ManifestKind.PublicationFrame:
               result = PopulateSharingManifest(result);
               break;
            case ManifestKind.Message:
               result = PopulateMessage(result);
               break;

            case ManifestKind.Posting:
               result = PopulatePublicationIdentifier(result);
               result = PopulateMainContent(result);
               if(this.Sharing != null) {
                  result.SetPermissions(Sharing.ToACL(), true);
               }
               break;

         }
         result = PopulateMainContent(result);
         this._publicationidentifier = result.PublicationIdentifier;
         return result;
      }

      /// <summary>
      /// Properties from _properties are applied after DisplayName and Description, so an explicit
      /// property of the same name wins. LogoURI is always written, even when null, and Author is
      /// written for every kind except Message and PrivateFolder.
      /// </summary>
      private IPublicationManifestTemplate PopulateTemplateDefault(IPublicationManifestTemplate result) {
         if(DisplayName != null) {
            result.SetPropertyText("DisplayName", DisplayName);
         }

         if(Description != null) {
            result.SetPropertyText("Description", Description);
         }

         if(Keywords?.Any() ?? false) {
            Trace(this.Verbose, "M5002-01: including keywords:", Keywords.ToSeparatorList("\n"));
            result.SetKeywords(Keywords.ToArray());
         }

         if(PublicationDate != default(DateTime)) {
            result.SetPropertyText(
               "PublicationDate",
               this.PublicationDate.ToString("O")
            );
         }

         foreach(var anchor in _anchors) {
            Trace(this.Verbose, "M5002-02: including anchor: " + anchor.To20String());
            result.AddAnchor(anchor);
         }

         foreach(var kvp in _properties) {
            result.SetPropertyText(kvp.Key, kvp.Value);
         }

         if(_givenrepositories.Any()) {
            result.AddRepositories(_givenrepositories.Select(e => e.Location));
         }

         if(EnableComments) {
            result.SetPropertyText("EnableComments", "true");
         }

         result.SetPropertyText("LogoURI", LogoURI);
         result.SetServices(this.Services);

         if(Author != null) {
            switch(result.Template) {
               case ManifestKind.Message:
               case ManifestKind.PrivateFolder:
                  break;

               default:
                  result.SetPropertyText("Author", Author.UserName);
                  break;
            }
         }

         if(References != null) {
            foreach(var r in References) {
               result.AddReference(r);
            }
         }
         return result;
      }

      /// <summary>
      /// index.html becomes main content only when no main content is set, the file exists and it
      /// was not already included.
      /// </summary>
      private IPublicationManifestTemplate PopulateMainContent(IPublicationManifestTemplate result) {
         if(result.GetPropertyText("MainContentURI") == null) {
            if(!IncludeFiles.Contains("index.html") && ExistsFile("index.html")) {
               IncludeFiles.Add("index.html", IncludeDisposition.MainContent);
               result.SetPropertyText("MainContentURI", "index.html");
            }
         }
         return result;
      }

      /// <summary>
      /// Needs a non-null Author. A CA-issued author adds the PKCS#7 chain as an overlay; a
      /// self-signed author adds its certificate unless an overlay for it already exists.
      /// </summary>
      private IPublicationManifestTemplate PopulateUserManifest(IPublicationManifestTemplate result) {
         result.SetPropertyText("UPN", Author.UserName);
         result.SetKeywords(PublicationOperations.GetUserManifestKeywords(Author).ToArray());
         result.SetPermission("anonymous", PublicationPermission.read);
         result.SetPermission("public", PublicationPermission.read);

         if(!Author.IsSelfSigned) {
            WithOverlayFile(DORLERIAConfiguration.ManifestCertificateChainFileName, Author.GetEncodedPkcs7());
         } else if(!_overlays.ContainsKey(DORLERIAConfiguration.ManifestCertificateFileName)) {
            WithOverlayFile(DORLERIAConfiguration.ManifestCertificateFileName, Author.GetEncodedCertificate());
         }
         return result;
      }

      /// <summary>
      /// Owner and Location are set only when absent, so values read from an existing manifest are
      /// kept; keywords are replaced by the repository location.
      /// </summary>
      private IPublicationManifestTemplate PopulateRepositoryManifest(IPublicationManifestTemplate result) {
         IRepositoryLocator loc = this._givenrepositories.TheOneAndOnly();

         if((result.GetPropertyText("Owner")== null)) {
            result.SetPropertyText("Owner", Author.UserName);
         }

         if((result.GetPropertyText("Location")== null)) {
            result.SetPropertyText("Location", loc.Location);
         }

         result.SetKeywords(new string[] { loc.Location });
         result.SetPermission("anonymous", PublicationPermission.read);
         result.SetPermission("public", PublicationPermission.read);
         return result;
      }

      private IPublicationManifestTemplate PopulatePublicationManifest(IPublicationManifestTemplate result) {
         return PopulatePublicationIdentifier(result);
      }

      private IPublicationManifestTemplate PopulatePrivateFolder(IPublicationManifestTemplate result) {
         if(this.CollectionURI != null) {
            result.SetPropertyText("CollectionURI", this.CollectionURI);
         }
         return result;
      }

      /// <summary>
      /// Participants are written both as permissions and as participant entries; without a sharing
      /// group only a warning is logged.
      /// </summary>
      private IPublicationManifestTemplate PopulateParticipants(IPublicationManifestTemplate result) {
         SharingGroup participants = this._givenparticipants;

         if(participants != null) {
            result.SetPermissions(participants.ToACL(), true);
            result.AddParticipants(participants);
         } else {
            this.Warning(true, "W4627-10: sharing-group was not specified.");
         }
         return result;
      }

      /// <summary>
      /// The anchor is the SHA-256 of the identifier text, so it is set after the identifier is
      /// ensured.
      /// </summary>
      private IPublicationManifestTemplate PopulateSharingManifest(IPublicationManifestTemplate result) {
         result = PopulatePublicationIdentifier(result);
         result.SetPropertyText("CollectionURI", this.CollectionURI, true);
         result.AddAnchor(result.GetPropertyText("PublicationIdentifier").ToSHA256());
         result = PopulateParticipants(result);
         return result;
      }

      /// <summary>
      /// Template without an identifier: use the builder's, or create a new one for the kind.
      /// Template with one and builder with a different one: the builder's wins. Otherwise the
      /// template's stays. Assigning through the property invalidates the template when the value
      /// changes, so a newly created identifier causes one rebuild on the next access, which then
      /// finds the identifier already matching.
      /// </summary>
      private IPublicationManifestTemplate PopulatePublicationIdentifier(IPublicationManifestTemplate result) {
         string value = null;

         if(result.PublicationIdentifier == null) {
            if((value = this.PublicationIdentifier) == null) {
               value = PublicationOperations.CreatePublicationIdentifier(result.Template);
            }
         } else if(this.PublicationIdentifier != null && result.PublicationIdentifier != this.PublicationIdentifier) {
            value = this.PublicationIdentifier;
         }

         if(value!=null) {
            result.SetPropertyText("PublicationIdentifier", value);
            this.PublicationIdentifier = value;
         }
         return result;
      }

      /// <summary>
      /// Only warns when a participant uses a built-in group name; the group is returned unchanged.
      /// </summary>
      private SharingGroup ValidateSharingGroup(SharingGroup argument) {
         if(argument.Participants.Any(p => UserNameValidator.IsBuiltInGroupName(p.UserName))) {
            Warning(true, "E4963-02: sharing group contain built-in groups.");
         }
         return argument;
      }

      /// <summary>
      /// Every include file at this point becomes an Attachment reference by its name, including
      /// the logo if one was set.
      /// </summary>
      private IPublicationManifestTemplate PopulateMessageAttachments(IPublicationManifestTemplate result) {
         foreach(var attachment in IncludeFiles.Files) {
            PublicationReference reference = new PublicationReference();

            reference.Relation = "Attachment";
            reference.PublicationIdentifier = attachment.Name;
            result.AddReference(reference);
         }
         return result;
      }

      /// <summary>
      /// Validating the given group logs a warning for built-in group names. The only keyword of a
      /// message is its publication identifier, replacing any keywords set earlier.
      /// </summary>
      private IPublicationManifestTemplate PopulateMessage(IPublicationManifestTemplate result) {
         SharingGroup participants;
         var keywords = new OrderedSet<string>();

         participants = _givenparticipants != null
            ? ValidateSharingGroup(_givenparticipants)
            : null;

         result = PopulatePublicationIdentifier(result);

         if(this.CollectionURI != null) {
            result.SetPropertyText("CollectionURI", CollectionURI);
         }

         if(MessageIntent != null) {
            result.SetPropertyText("MessageIntent", MessageIntent);
         }

         result = PopulateParticipants(result);
         result = PopulateMessageAttachments(result);
         keywords.Add(this.PublicationIdentifier);
         result.SetKeywords(keywords.ToArray());
         Trace(this.Verbose, "U4511-12: message publish using keywords " + keywords.Select(k => k.Quote()).ToSeparatorList(), result.ToDebugString());
         return result;
      }

      PublicationACL IPublicationSource.AccessControl {
         get { return Template.AccessControl; }
      }

      IEnumerable<byte[]> IPublicationSource.Anchors {
         get { return Template.Anchors; }
      }

      bool IPublicationSource.HasCollectionSecurity {
         get { return ManifestKindClassifier.HasCollectionSecurity(this.Template.Template); }
      }

      /// <summary>
      /// Throws if existing is null; the results are copied into an array.
      /// </summary>
      public void SetPublications(IEnumerable<PublicationResult> existing) {
         this._existingpublications = existing.ToArray();
      }

      /// <summary>
      /// Gets events intended for the given participant.
      /// </summary>
      /// <param name="sp">The @SharingParticipant.</param>
      public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp) {
         return Template.GetNotifications(sp);
      }

      void IPublicationSource.ReportPublication(PublicationResultCollection result, SharingParticipant sp) {
         Template.SetPublications(result.Results, sp);
      }
      
      /// <summary>
      /// Stores or removes the property and always invalidates; unlike WithManifestPropertyText it
      /// overwrites an existing value.
      /// </summary>
      public void SetPropertyText(string propname, string textvalue) {
         if(!string.IsNullOrWhiteSpace(textvalue)) {
            this._properties[propname] = textvalue;
         } else {
            this._properties.Remove(propname);
         }
         InvalidateTemplate();
      }

      /// <summary>
      /// Appends to the existing keywords, skipping blanks; null or empty input changes nothing and
      /// does not invalidate.
      /// </summary>
      public void SetKeywords(IEnumerable<string> slist) {
         if(slist?.Any() ?? false) { 
            this._keywords.AddRange(slist.Where(s => !string.IsNullOrWhiteSpace(s)));
            InvalidateTemplate();
         }
      }

      public void SetKeyword(string keyword) {
         if(!string.IsNullOrWhiteSpace(keyword)) {
            SetKeywords(new string[] { keyword });
         }
      }

      /// <summary>
      /// Despite its name, the byte array is added as an anchor rather than a keyword.
      /// </summary>
      public void SetKeyword(byte[] anchor) {
         _anchors.Add(anchor);
         InvalidateTemplate();
      }

      /// <summary>
      /// Reading ChangeSet in verbose mode also runs content collection, which may add include
      /// files and overlays.
      /// </summary>
      public void Validate() {
         this.Template.ValidateSchema();
         if(Verbose) {
            Log.CreateDebug()
            .WithHeader("M4506-11: DORLERIA manifest " + Template.Template + " " + Template.PublicationIdentifier.Quote() + " validated:")
            .WithData(Template.ToDebugString())
            .WithData(ChangeSet.ToDebugString())
            .WithFormattedData(this.Template.Anchors)
            .Submit();
         }
      }

      /// <summary>
      /// The future change set holds manifest.xml and includes not already in the working
      /// directory; it is compared with the directory's current contents, delete changes are
      /// dropped, and paths are prefixed with the relative path before writing through the
      /// projector. Returns true or throws when no projector is available.
      /// </summary>
      public bool Save() {
         var result = false;

         if(WC.Projector != null) {
            var bcs = this.BuildFutureChangeSet();
            var fcs = Projector.IO.Read(new ReadOptions(WC.RelativePath));
            
            fcs = new NamespaceComparer().Difference(fcs, bcs);
            fcs = fcs.Filter(f => f.Change.Kind != DORLERIA.Changes.Template.delete, false);
            fcs = fcs.PrependPath(PathBuilder.Parse(WC.RelativePath), DORLERIA.Changes.Template.invalid);
            fcs = Projector.IO.Write(fcs);
            result = true;
            Trace(this.Verbose, "M4966-11: manifest delta applied:", fcs.ToDebugString());
         } else {
            throw new InvalidOperationException("E4514-03: working context unavailable.");
         }
         return result;
      }

      /// <summary>
      /// Every kind currently uses the default filter.
      /// </summary>
      private Func<string, bool> SelectPropertyFilter() {
         Func<string, bool> result = null;

         switch(Template.Template) {
            default:
               result = DefaultPropertyFilter;
               break;
         }
         return result;
      }

      /// <summary>
      /// AccessControl and Publications are excluded from the published clone; every other property
      /// passes.
      /// </summary>
      private bool DefaultPropertyFilter(string argument) {
         bool result;

         switch(argument) {
            case "AccessControl":
            case "Publications": // volatile
               result = false;
               break;
            default:
               result = true;
               break;
         }
         return result;
      }

      /// <summary>
      /// Produces 16 random bytes from the cryptographic generator, encoded in Base32 after a fixed
      /// prefix.
      /// </summary>
      private static string GeneratePublicationIdentifier() {
         var buffer = new byte[16];
         var rng = RandomNumberGenerator.Create();
         string result;

         rng.GetBytes(buffer);

         result = "quasadex:publication:" + buffer.ToBase32();
         return result;
      }

      private string GetWorkingDirectory() {
         return WC.GetURI();
      }

      private void SetProjector(IFileSystemProjector value) {
         this._givenprojector = value;
         Invalidate();
      }

      private void SetWorkingDirectory(string value) {
         _givenworkingdirectory = value;
         Invalidate();
      }

      /// <summary>
      /// Only private folders need no publication.
      /// </summary>
      private bool GetIsPublicationRequired() {
         bool result;

         switch(Template.Template) {
            case ManifestKind.PrivateFolder:
               result = false;
               break;

            default:
               result = true;
               break;
         }
         return result;
      }

      /// <summary>
      /// The manifest is saved from the unfiltered template. Include files from the working
      /// projector are skipped because they already live in the directory; those from other
      /// projectors must be user-visible or Save fails; static includes are always added; other
      /// kinds are ignored.
      /// </summary>
      private ChangeSet BuildFutureChangeSet() {
         ChangeSet result = ChangeSetFactory.CreateChangeSet();
         MemoryStream content = new MemoryStream();
         
         ManifestToCapture.Save(content);
         content.Position = 0;
         result.AddElement(ChangeSetFactory.File("manifest.xml", new AdHocStreamContent(content, true), null, null));

         foreach(var include in this.IncludeFiles.Files) {
            switch(include) {
               case ProjectorIncludeFile projectorFile:
                  if(projectorFile.Projector != this.Projector) {
                     var element = projectorFile.Element;
                     if(element.IsUserVisible()) {
                        result.AddElement(element);
                     } else {
                        throw new FileNotFoundException("E4966-10: projector include " + projectorFile.URI.Quote() + " was not found.");
                     }

                  } else {
                     // skip; this file is already part of the working directory.
                  }
                  break;

               case StaticIncludeFile staticFile:
                  result.AddElement(staticFile.Element);
                  break;

               default:
                  continue;
            }
         }
         return result;
      }

      /// <summary>
      /// Null clears the identifier without validation; a non-null value must be well-formed. The
      /// template is invalidated only when the value actually changes.
      /// </summary>
      private void SetPublicationIdentifier(string value) {
         if(value!=null) {
            if(!PublicationOperations.IsValidPublicationIdentifier(value)) {
               throw new ArgumentException("E5105-01: malformed publication-identifier.");
            }
         }
         if(this._publicationidentifier != value) {
            this._publicationidentifier = value;
            this.InvalidateTemplate();
         }
      }

      /// <summary>
      /// Pairs the projector of the working directory with an optional path inside it.
      /// </summary>
      protected class WorkingContext {
         public IFileSystemProjector Projector;
         public string RelativePath; 

         public bool IsAvailable {
            get {
               return this.Projector != null;
            }
         }

         public WorkingContext() {
         }

         /// <summary>
         /// With RelativePath "docs", "a.html" becomes "docs/a.html"; without one the name is
         /// returned unchanged.
         /// </summary>
         public string GetProjectorPath(string filename) {
            var result = (this.RelativePath != null)
               ? this.RelativePath + "/" + filename
               : filename;

            return result;
         }

         /// <summary>
         /// Joins projector URI, relative path and file name with "/", skipping null parts; null
         /// when no projector is available.
         /// </summary>
         public string GetURI(string filename = null) {
            string result;

            if(IsAvailable) {
               result = Projector.URI;

               if(RelativePath != null)
                  result += "/" + RelativePath;

               if(filename != null)
                  result += "/" + filename;
            } else {
               result = null;
            }
            return result;
         }
      }

      private class OverlayFile {
         public Stream Content;

         public OverlayFile(Stream content) {
            this.Content = content;
         }
      }

      /// <summary>
      /// Result of TryOpenFile; Projector is null when the path could not be resolved.
      /// </summary>
      private class FileStatus {
         public IFileSystemProjector Projector;
         public string RelativePath;
         public Change Change;
         public bool FromWorkspace;

         /// <summary>
         /// A file exists only when its change is user-visible; no change means false.
         /// </summary>
         public bool Exists {
            get {
               return this.Change?.IsUserVisible() ?? false;
            }
         }
      }
   }
}
