/*
 * Handles the chat MANIFEST command by routing its action code to one of several steps: a manifest
 * inquiry, publishing, a collection status query, or a contact lookup or export. The constructor
 * fixes the command, action code, logical path and template. It defers checking the publication
 * properties, keyword anchors and access control to lazy values, so argument errors show up only
 * when an action reads them. Anchors are built from Properties, so reading Anchors checks the
 * publication argument first. Contact lookup and export share ContactRead, which returns null
 * instead of throwing; lookup then builds a record from certificate data, while export throws. The
 * remaining helpers build change sets and write them through the workspace projector.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Streams;
using DORLERIA.FileSystems;
using DORLERIA.Web;
using DORLERIA.Web.DAV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Applications.Chat.Data;
using Applications.Chat.Converters;
using Common;
using QUASADEX.Database;
using DORLERIA.Publications;
using Security;
using Applications.Chat.Manifest;
using Security.Context;
using DORLERIA.Validation;
using QUASADEX;
using AccessControlCollection = Applications.Chat.Data.AccessControlCollection;


namespace Applications.Chat.Operations.Implementation
{
  using Abstract;

  internal class ChatManifestOperation : Operation
  {
    /// <summary>
    /// Each lazy value runs its validator on first read and keeps the result. Lazy&lt;T&gt; in its
    /// default mode also keeps an exception thrown by the factory, so every later read throws the
    /// same error again.
    /// </summary>
    private readonly Lazy<IEnumerable<byte[]>> _anchors;
    private readonly Lazy<PublicationProperties> _properties;
    private readonly Lazy<AccessControlCollection> _accesscontrol;

    public override string ActionCode { get; }
    protected ChatManifestCommand Command { get; }
    public override string CommandName => "MANIFEST";
    protected IEnumerable<byte[]> Anchors => _anchors.Value;
    protected PublicationProperties Properties => _properties.Value;
    protected AccessControlCollection AccessControl => _accesscontrol.Value;


    public ChatManifestOperation(OperationContext context)
      : base(context)
    {
      Command = (ChatManifestCommand)context.Command;
      // A command with no action maps to "default", which Execute treats the same as a manifest
      // inquiry.
      ActionCode = Command.Action ?? "default";

      SetLogicalPath(Command.LogicalPath);
      SetTemplate(Command.Template);

      _anchors = new Lazy<IEnumerable<byte[]>>(ValidateAnchors);
      _properties = new Lazy<PublicationProperties>(ValidateProperties);
      _accesscontrol = new Lazy<AccessControlCollection>(ValidateAccessControl);
    }


    private PublicationProperties ValidateProperties()
    {
      // The is-test is false for null, so a missing argument also throws E4385-12, not a
      // NullReferenceException.
      if (!(Command.Argument is PublicationProperties))
        throw new ArgumentException("E4385-12: publication argument required.");
      return (PublicationProperties)Command.Argument;
    }


    private IEnumerable<byte[]> ValidateAnchors()
    {
      // Reading Properties here runs ValidateProperties first, so a missing argument reports
      // E4385-12 before the keyword check can report E4384-01.
      var anchors = KeywordConverter.ParseSearchText(Properties.Keywords);
      if (anchors.Count == 0)
        throw new ArgumentException("E4384-01: publication keywords required.");
      return anchors;
    }


    private AccessControlCollection ValidateAccessControl()
    {
      // Never returns null. A missing collection or entry list becomes empty, and a null Entries
      // on the command's own collection is set in place.
      var argument = Command.AccessControl ?? new AccessControlCollection();
      argument.Entries = argument.Entries ?? new List<AccessControlEntry>();
      return argument;
    }

    // Methods

    public override async Task Execute()
    {
      // Stays null on success; the finally block passes it to ShouldTrace whether or not the
      // action failed.
      Exception error = null;

      try
      {
        // String switch cases match exactly and are case-sensitive. Any code not listed falls to
        // the default case, which throws E4380-13; that exception is caught below and traced.
        switch (ActionCode)
        {
          case "default":
          case "user-manifest-inquiry":
          case "content-manifest-inquiry":
          case "manifest-inquiry":
            await Inquiry();
            return;
          case "manifest-publish":
            await Publish();
            return;
          case "collection-status":
            await InquireCollectionStatus();
            break;
          case "contact-record":
          case "contact-lookup":
            await ContactLookup();
            break;
          case "contact-export":
            await ContactExport();
            break;
          // This action is accepted and finishes with no result added.
          case "collection-create":
            break;
          default:
            throw new ArgumentException($"E4380-13: MANIFEST action {ActionCode.Quote()} was not supported.");
        }
      }
      catch (Exception e)
      {
        error = e;
        // The exception is recorded for tracing and rethrown, so callers still see the failure.
        throw e.PreserveStackTrace();
      }
      finally
      {
        // The finally block also runs after the early returns, so every action, successful or not,
        // reaches the trace check.
        if (ShouldTrace(error))
          TraceResult(Command, error, "M4403-01", Command.LogicalPath, LogSeverity.debug);
      }
    }


    private async Task Inquiry()
    {
      var cpm = await Manifest;

      // Generate result...
      //
      var factory = PresentationFactory.GetModel(cpm);
      var result = new ManifestResult();

      result.URI = factory.URI;
      result.Content = factory.Presentation.Properties;

      // Collect tags and properties from manifest...
      //
      if (factory.Presentation.Manifest != null)
      {
        // Ownership means the current user holds the Administrator role in the manifest;
        // writability means the Contributor role.
        result.IsOwner = ParticipantConverter.IsUserInRole(factory.Presentation.Manifest, this.UserName, SharingRole.Administrator);
        result.IsWritable = ParticipantConverter.IsUserInRole(factory.Presentation.Manifest, this.UserName, SharingRole.Contributor);

        result.CollectionURI = factory.Presentation.Manifest.CollectionURI;
        // A mount path is proposed only for the two conversation kinds; for any other valid kind
        // the result carries the template name but no mount path.
        if (result.CollectionURI != null && factory.Presentation.Manifest.CollectionTemplate != ManifestKind.invalid)
        {
          result.CollectionTemplate = factory.Presentation.Manifest.CollectionTemplate.ToString();
          switch (factory.Presentation.Manifest.CollectionTemplate)
          {
            case ManifestKind.conversation:
            case ManifestKind.conversation4385:
              result.MountPathProposed = PublicationOperations.BuildConversationMountPath(result.CollectionURI, factory.Presentation.Manifest.CollectionTemplate);
              break;
          }
        }
      }

      // Collect publication options...
      //
      result.PublicationOptions = factory.GetPublicationTemplates().ToList();

      // Build result...
      //
      if (Command.WantDescriptor && result.Content != null)
        AddResult(RecordSetDescriptorFactory.GetDescriptor(result.Content.GetType()));
      // When a descriptor is requested it is added first, so it comes before the manifest result.
      AddResult(result);
    }


    private async Task InquireCollectionStatus()
    {
      var result = await GetCollectionStatus(Command.CollectionURI);

      AddResult(result);
    }


    private async Task Publish()
    {
      var mentry = await GetManifestEntry();

      // Generate target path project...
      var publish = new PublishInstruction();
      // An entry with no manifest is published as Unspecified and, like any kind other than
      // UserManifest, keeps its own path as the working directory.
      publish.Kind = mentry.Manifest?.Template ?? ManifestKind.Unspecified;
      // A user manifest is published from the author's own contact directory, which the
      // instruction finds by itself and refuses as a given working directory.
      if (publish.Kind != ManifestKind.UserManifest)
        publish.WorkingDirectory = new PathSpecModel(mentry.Path);
      publish.DisplayName = Properties.DisplayName;
      publish.Description = Properties.Description;
      // Keywords are parsed straight from Properties. Anchors is not read on this path, so an
      // empty keyword list does not raise E4384-01 here.
      publish.Keywords = KeywordConverter.ParseSearchTextS(Properties.Keywords);

      var storagelocations = Properties.Repositories;
      // With no repositories or publishers given, the instruction gets no extra locations.
      if (storagelocations != null)
        publish.WithRepositories(storagelocations.Items.Select(r => RM.GetRepositoryLocator(r.URI)));

      var publishers = Properties.Publishers;
      // Publisher locations are added with forcatalog set (as catalog repositories), which sets them apart from the plain
      // repository locations added above.
      if (publishers != null)
        publish.WithRepositories(publishers.Items.Select(r => RM.GetRepositoryLocator(r.URI)), forcatalog: true);

      await publish.ExecuteAsync(this);

    }


    private async Task<ContactRecord> ContactRead(string username)
    {
      ContactRecord record = null;
      IManifestEntry mentry = null;
      bool isincontacts = false;
      
      // This check sits outside the try, so a malformed name throws to the caller instead of
      // turning into a warning and a null record.
      if (!UserNameValidator.IsValidUserName(username))
        throw new ArgumentException("E4531-22: username malformed.");
      var isbuiltingroup = UserNameValidator.IsBuiltInGroupName(username);
      
      try
      {
        try
        {
          // The contacts cache is tried first; isincontacts becomes true as soon as this call
          // returns.
          mentry = await ManifestCache.GetContactEntry(username);
          isincontacts = true;
        }
        catch (FileNotFoundException x)
        {
          // A missing contact entry is only warned about here; any other exception goes to the
          // outer catch.
          Warning(ShowWarnings, $"W4952-05: manifest entry for user {username.Quote()} was not found.",x);
        }
        
        // Built-in group names skip the trust lookup, so a group that is not in contacts ends at
        // the throw below.
        if (mentry == null && !isbuiltingroup)
          mentry = await Collections.Trust.Lookup(username, DORLERIA.Security.TrustRelation.User);
        
        // This throw is caught by the outer catch, so the caller gets null along with a warning.
        if (mentry == null)
          throw new FileNotFoundException($"E4952-12: contact {username.Quote()} manifest-entry not available.");
        
        record = (ContactRecord)PresentationFactory.GetPresentation(mentry).GetProperties(typeof(ContactRecord));
        record.IsInContacts = isincontacts;
        record.IsBuiltInGroup = isbuiltingroup;
        record.IsManifestAvailable = mentry.Manifest != null;
      }
      catch (Exception e)
      {
        // Every failure inside the try, including the cast below, is logged with its message and
        // ends with a null record.
        e = e.PruneToSignificant();
        Warning(true, $"W4662-23: contact {username.Quote()} information unavailable: {e.Message}",e);
      }
      return record;
    }


    private async Task ContactLookup()
    {
      // For contact actions the logical path carries the user name.
      var username = Command.LogicalPath;
      var record = await ContactRead(username);

      // No record available, synthesize from local security info...
      //
      record = record ?? ContactRecordGenerate(username);
      AddResult(record);
    }


    private ContactRecord ContactRecordGenerate(string username)
    {
      var answer = new ContactRecord
      {
        UPN = username
      };

      // With no certificate context the record carries only the UPN and no key or icon details.
      var context = Collections.Certificates.LookupContext(username, true);
      if (context != null)
      {
        answer.KeyIdentifier = context.KeyIdentifier;
        answer.HasPrivateKey = context.HasPrivateKey;
        // A context with a private key gets the credential icon; one without gets the unknown-user
        // icon.
        if (answer.HasPrivateKey)
          answer.IconRID = "{CHAT.R.Credential.Icon}";
        else
          answer.IconRID = "{CHAT.R.User.Unknown.Icon}";
      }

      return answer;
    }


    private async Task ContactExport()
    {
      var contact = await ContactRead(Command.LogicalPath);

      if (contact != null)
      {
        var result = new UriInfoResult();
        result.SiteName = "Contact Information";
        result.SiteURI = BuildContactImportURI(contact);
        AddResult(result);
      }
      else
      {
        // Unlike lookup, export has no fallback record and fails when ContactRead returns null.
        throw new FileNotFoundException("E5117-04: contact not found.");
      }
    }


    private string BuildContactImportURI(ContactRecord contact)
    {
      var query = new System.Collections.Specialized.NameValueCollection();
      query["u"] = contact.UPN;
      // The Items?.Count test is false when Items is null, so "l" is set only when at least one
      // repository is present.
      if (contact.Repositories != null && contact.Repositories.Items?.Count > 0)
        query["l"] = contact.Repositories.Items.Select(u => u.URI).ToSeparatorList(";");

      return $"quasadex:c5117-03?{UriConverter.EncodeQueryString(query)}";
    }


    private async Task<PublicationResult> PublishToRepository(ChangeSet cset, string mcontenttype)
    {
      // WithAnchors reads Anchors, so publishing checks the publication argument and its keywords
      // at this point.
      var publish = new PublishTask(cset, Collections.DefaultRepository, Security, mcontenttype).WithAnchors(Anchors);
      // Each access entry grants its user the given permission on the new publication.
      foreach (var ace in AccessControl.Entries)
        publish.WithAccess(ace.UserName, ace.Permission);
      var pr = await publish.Start();
      return pr;
    }


    private async Task<PublicationResultCollection> DetachFromRepository(PublicationResult pr, IPublicationManifest manifest)
    {
      // Update amnd remove any publications that had been superseeded by new publication...
      var existing = manifest?.Publications?.ToList() ?? new List<PublicationResult>();
      // A null manifest or publication list yields an empty list, so the detach task then gets no
      // publications.
      var tobedetached = PublicationOperations.GetSuperseeded(existing, pr).ToList();
      
      // Ask manifest producer to retire superseeded publications...
      var detach = new DetachTask(Security).WithPublications(tobedetached);
      var result = await detach.Start();
      
      // Return the identified publications for use by the calling code...
      return result;
    }


    private void WriteManifestToSource(PublicationProperties properties, PublicationResult pr)
    {
      var io = Info;

      var selection = ChangeSetFactory.CreateChangeSet();
      WriteManifestToChangeSet(selection, properties, pr);
      // Paths in the change set are made relative to the workspace location before the projector
      // writes them; the set it returns is traced.
      selection = selection.PrependPath(io.RelativePath);

      selection = io.Projector.IO.Write(selection);
      Trace(true, $"M4383-15: manifest change-set (workspace update) {Path.ToRootedPath()}:", selection.ToDebugString());
    }


    private void WriteManifestToChangeSet(ChangeSet cset, PublicationProperties properties, PublicationResult pr = null)
    {
      // The publication result may be null, and the generator then gets no publication.
      new ManifestGenerator()
        .WithAuthor(Security)
        .WithTemplate(Template)
        .WithProperties(properties)
        .WithPublication(pr)
        .WriteTo(cset);
    }


    private void WriteManifest(ChangeSet cset, IPublicationManifestTemplate edited)
    {
      using (var s = new DORLERIAStream())
      {
        // The template is saved into the stream, and WriteFile uses the stream's persisted locator
        // while the stream is still undisposed.
        edited.Save(s);
        WriteFile(cset, "manifest.xml", s);
      }
    }


    private void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
    {
      var file = content.PersistedLocator;
      var source = new DORLERIA4260Content(null, file);
      // Replaces any existing element of that name in the change set, so writing the same file
      // twice leaves one entry.
      cset.ReplaceElement(ChangeSetFactory.File(filename, source));
    }


    private string ConstructSubjectURI()
    {
      // The subject URI joins the fixed prefix, the current user name and each path segment with
      // ":", for example "quasadex:publication:chat-user-4385:user:a:b" for the path a/b.
      return new[] { "quasadex:publication", "chat-user-4385", Security.UserName }.Concat(Path).ToSeparatorList(":");
    }


    private string CheckSubjectURI(string argument)
    {
      // Only absolute URIs pass; the argument is returned unchanged.
      if (!Uri.TryCreate(argument, UriKind.Absolute, out Uri _))
        throw new ArgumentException($"E4385-14: manifest subject URI argument {argument.Quote()} was not accepted.");
      return argument;
    }


    private void InstallFiles(ChangeSet input, params string[] filenames)
    {
      var io = Info;

      var selection = ChangeSetFactory.CreateChangeSet();
      // Only elements whose name exactly matches one of the given file names are kept and written.
      selection = selection.WithElements(input.Elements.Where(e => filenames.Contains(e.Name)));
      selection = selection.PrependPath(io.RelativePath);
      selection = io.Projector.IO.Write(selection);
      Trace(true, $"M4383-15: manifest change-set (workspace update):", selection.ToDebugString());
    }


    private ChangeSet AcquirePublicationContent(ChangeSetFilter filter = null)
    {
      // Reads the content at this operation's path, then applies the optional filter.
      var input = Collections.Read(new ReadOptions(Path));
      input = input.Filter(filter);
      return input;
    }


    private bool UserManifestFilter(ChangeSetFilterArgs args, ContactRecord contact)
    {
      var content = false;
      var target = args.Path.ToPath();
      // Exact string comparison: only the logo path or the main content path is selected.
      if (target == contact.LogoURI || target == contact.MainContentURI)
        content = true;
      return content;
    }

  }


}
