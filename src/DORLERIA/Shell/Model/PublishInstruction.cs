/*
 * Turns the tokens of a "publish" command into a PublishInstruction and then runs it against the
 * instruction context. Parse is a small state machine: options either set a value at once or name
 * the property that the next token fills. ExecuteAsync works in a fixed order. It resolves the
 * author and writable repositories, adds the author as owner, and settles the working directory
 * and collection URI, which may mount a new collection. It then builds and validates a manifest
 * builder and conceals, queries or publishes. Instance properties such as CollectionURI,
 * WorkingDirectory and PublicationIdentifier are filled in during execution, so later steps depend
 * on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Manifest.Builder;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;
using Common.Collections;

using Security.Context;

using Serialization.OBTANOR;

using DRATAVEL;
using DRATAVEL.Serialization;

namespace DORLERIA.Shell.Model
{
    using Exceptions;

    using Security;

    /// <summary>
    /// Bound to the command word "publish". Parse builds an instance from the tokens that follow
    /// it, and ExecuteAsync carries it out.
    /// </summary>
    [CommandName("publish")]
    public class PublishInstruction: InstructionModelAsync
    {
        /// <summary>
        /// Filled by the -g, -gr and -gw options in Parse. The list is created on the first entry,
        /// so it stays null when no grant was given.
        /// </summary>
        public PublicationACL AccessControl { get; set; }

        public string Action { get; set; }

        /// <summary>
        /// Passed to the publisher as the signer. When it is a different object from the resolved
        /// author, its user name is also stored as the manifest's "Owner" property.
        /// </summary>
        public ISecurityContext AttachmentSigner { get; set; }

        public string Author { get; set; }

        /// <summary>
        /// Either set by the caller or implied during execution. Once it holds a value,
        /// SetCollectionURI keeps it and only warns about later conflicting values.
        /// </summary>
        public string CollectionURI { get; set; }

        /// <summary>
        /// Records where CollectionURI came from (for example "existing-mount"). It is only written
        /// together with CollectionURI in SetCollectionURI and is used in the clash warning.
        /// </summary>
        public string CollectionURIOrigin { get; private set; }

        public string Description { get; set; }

        /// <summary>
        /// Used with the participant names to derive the conversation URI when a ChatConversation
        /// has no collection URI.
        /// </summary>
        public string Discriminator { get; set; }

        public string DisplayName { get; set; }

        public bool EnableComments { get; set; }

        /// <summary>
        /// Stays null until the first -i/-l/-il token or a WithIncludeFile call. The builder
        /// receives whatever list is here as attachments.
        /// </summary>
        public List<string> IncludeFiles { get; set; }

        public List<string> Keywords { get; set; }

        /// <summary>
        /// Set by -u, -rr or -t. It decides how a working directory is implied and which
        /// working-directory rule ExecuteAsync enforces.
        /// </summary>
        public ManifestKind Kind { get; set; }

        public string LogoURI { get; set; }

        public string MainContentURI { get; set; }

        public PathSpecModel ManifestFile { get; set; }

        public string MessageIntent { get; set; }

        /// <summary>
        /// Created in the constructor and never replaced, so it is non-null. Parse adds -p*
        /// participants here, and ExecuteAsync adds the author as Owner when missing.
        /// </summary>
        public SharingGroup Participants { get; }

        /// <summary>
        /// Optional input from --pubid. After the builder is created, ExecuteAsync overwrites it
        /// with the builder's identifier, so afterwards it holds the identifier actually used.
        /// </summary>
        public string PublicationIdentifier { get; set; }

        /// <summary>
        /// Only the -tz option sets this, to the current UTC time. Otherwise it keeps the default
        /// DateTime and is passed to the builder as is.
        /// </summary>
        public DateTime PublicationDate { get; set; }

        public List<PublicationReference> References { get; set; }

        /// <summary>
        /// Filled by -rz/--register-at-repository. When non-null, each entry is asked to register
        /// the publication after a successful publish.
        /// </summary>
        public OrderedSet<IRepositoryLocator> CatalogRepositories { get; set; }

        /// <summary>
        /// Filled by -r or the WithRepository helpers. When null or empty, GetRepositories falls
        /// back to the context's current repository.
        /// </summary>
        public OrderedSet<IRepositoryLocator> Repositories { get; set; }

        public string RevenueAccountURI { get; set; }

        public List<ServiceDescriptor> Services { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Set from a bare token in Parse. When null, ImplyWorkingDirectory may derive a mount path
        /// for frames and conversations.
        /// </summary>
        public PathSpecModel WorkingDirectory { get; set; }

        /// <summary>
        /// Only Participants and References get initial instances. The other list and set
        /// properties stay null until something adds to them.
        /// </summary>
        public PublishInstruction()
        {
            this.Participants = new SharingGroup();
            this.References = new List<PublicationReference>();
        }

        /// <summary>
        /// Lazily creates the target set on first use. The flag picks between publication
        /// repositories and catalog repositories, and the method returns this so calls can be
        /// chained.
        /// </summary>
        public PublishInstruction WithRepository(IRepositoryLocator repository, bool forcatalog = false)
        {
            if (!forcatalog)
            {
                this.Repositories = this.Repositories ?? new OrderedSet<IRepositoryLocator>();
                this.Repositories.Add(repository);
            }
            else
            {
                this.CatalogRepositories = this.CatalogRepositories ?? new OrderedSet<IRepositoryLocator>();
                this.CatalogRepositories.Add(repository);
            }
            return this;
        }

        /// <summary>
        /// A null sequence is accepted and leaves both sets untouched.
        /// </summary>
        public PublishInstruction WithRepositories(IEnumerable<IRepositoryLocator> repositories, bool forcatalog = false)
        {
            if (repositories != null)
            {
                foreach (IRepositoryLocator repository in repositories)
                {
                    this.WithRepository(repository, forcatalog);
                }
            }
            return this;
        }


        /// <summary>
        /// A null URI, or one for which RM.GetRepositoryLocator yields no IRepositoryLocator, is
        /// silently skipped rather than reported.
        /// </summary>
        public PublishInstruction WithRepository(string uri, bool forcatalog = false)
        {
            if (uri != null && (RM.GetRepositoryLocator(uri) is IRepositoryLocator repository))
            {
                this.WithRepository(repository, forcatalog);
            }
            return this;
        }

        /// <summary>
        /// Appends without checking for duplicates, creating the list on first use.
        /// </summary>
        public PublishInstruction WithIncludeFile(string filename)
        {
            this.IncludeFiles = this.IncludeFiles ?? new List<string>();
            this.IncludeFiles.Add(filename);
            return this;
        }

        /// <summary>
        /// State 1 reads options and bare tokens. An option that needs a value switches to a
        /// numbered state, and the next token is consumed there before returning to state 1. For
        /// example, ["-d", "My name", "-r", "uri", "dir"] sets DisplayName to "My name", adds
        /// repository "uri", and makes "dir" the working directory. If the tokens end while a value
        /// is still expected, that option has no effect.
        /// </summary>
        public static PublishInstruction Parse(IEnumerable<string> tokens)
        {
            // collecting ...
            int state = 1;
            // Once -m or -l sets this, it stays true for every later PathSpecModel built in this
            // parse. So "-m x dir" builds dir with the flag set, while "dir -m x" does not.
            var suppressConversion = false;
            var instruction = new PublishInstruction();
            // These carry the context of the last option into the value state that consumes the
            // next token: the participant role, the grant type, and whether state 2 stores a logo.
            SharingRole role = SharingRole.Contributor;
            var accessEntry = PublicationPermission.read;
            var serviceKind = null as string;
            var isLogo = false;
            foreach (var token in tokens)
            {
                if (state == 1)
                {
                    // Any token starting with "-" is treated as an option here. Value states,
                    // however, accept such tokens as plain values.
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-a":
                                state = 10;
                                break;
                            case "-t":
                                state = 5;
                                break;
                            case "-tz":
                                // Takes effect immediately and consumes no value token.
                                instruction.PublicationDate = DateTime.UtcNow;
                                break;
                            case "-d":
                                state = 3;
                                break;
                            case "-dd":
                                state = 9;
                                break;
                            case "-i":
                                isLogo = false;
                                state = 2;
                                break;
                            case "-il":
                                isLogo = true;
                                state = 2;
                                break;
                            case "-m":
                                suppressConversion = true;
                                state = 6;
                                break;
                            case "-l":
                                suppressConversion = true;
                                state = 2;
                                break;
                            case "-k":
                                state = 7;
                                break;
                            // Action stays null unless -z or -q is given, and null means publish.
                            case "-z":
                                instruction.Action = "conceal";
                                break;
                            case "-q":
                                instruction.Action = "query";
                                break;
                            case "-u":
                                instruction.Kind = ManifestKind.UserManifest;
                                break;
                            case "-r":
                                state = 4;
                                break;
                            case "-rr":
                                instruction.Kind = ManifestKind.RepositoryManifest;
                                break;
                            case "-rz":
                            case "--register-at-repository":
                                state = 16;
                                break;
                            // The four -p variants only differ in the role given to the
                            // participant named by the next token.
                            case "-p":
                                role = SharingRole.Contributor;
                                state = 12;
                                break;
                            case "-pa":
                                role = SharingRole.Administrator;
                                state = 12;
                                break;
                            case "-pr":
                                role = SharingRole.Reader;
                                state = 12;
                                break;
                            case "-po":
                                role = SharingRole.Owner;
                                state = 12;
                                break;
                            // -g and -gr are the same option: both grant read access to the next
                            // token.
                            case "-g":
                            case "-gr":
                                accessEntry = PublicationPermission.read;
                                state = 8;
                                break;
                            case "-gw":
                                accessEntry = PublicationPermission.write;
                                state = 8;
                                break;
                            case "-s":
                                state = 13;
                                break;
                            case "-v":
                                instruction.Verbose = true;
                                break;
                            case "--version":
                                state = 11;
                                break;

                            case "--pubid":
                                state = 17;
                                break;

                            // Any option not listed here aborts parsing with an ArgumentException
                            // that quotes the token.
                            default:
                                throw new ArgumentException("E4504-19: publish option " + token.Quote() + " was not supported.");
                        }
                    }
                    else
                    {
                        // A later bare token replaces an earlier one, so only the last bare token
                        // is the working directory.
                        instruction.WorkingDirectory = new PathSpecModel(token, suppressConversion);
                    }
                }
                else if (state == 2)
                {
                    // The include list is created here even when the token is stored as the logo
                    // instead.
                    instruction.IncludeFiles = instruction.IncludeFiles ?? new List<string>();
                    if (isLogo == true)
                    {
                        instruction.LogoURI = token;
                    }
                    else
                    {
                        instruction.IncludeFiles.Add(token);
                    }
                    state = 1;
                }
                else if (state == 3)
                {
                    instruction.DisplayName = token;
                    state = 1;
                }
                else if (state == 4)
                {
                    instruction.WithRepository(token);
                    state = 1;
                }
                else if (state == 5)
                {
                    // Enum.TryParse matches member names case-sensitively and also accepts numeric
                    // strings. Any other text aborts parsing.
                    if (Enum.TryParse<ManifestKind>(token, out var kind))
                    {
                        instruction.Kind = kind;
                    }
                    else
                    {
                        throw new ArgumentException("E4954-08: manifest kind argument was not accepted.");
                    }
                    state = 1;
                }
                else if (state == 6)
                {
                    instruction.ManifestFile = new PathSpecModel(token, suppressConversion);
                    state = 1;
                }
                else if (state == 7)
                {
                    instruction.Keywords = instruction.Keywords ?? new List<string>();
                    instruction.Keywords.Add(token);
                    state = 1;
                }
                else if (state == 8)
                {
                    // Each -g token adds one entry with the permission chosen by the option that
                    // preceded it.
                    instruction.AccessControl = instruction.AccessControl ?? new PublicationACL();
                    instruction.AccessControl.WithEntry(token, accessEntry);
                    state = 1;
                }
                else if (state == 9)
                {
                    instruction.Description = token;
                    state = 1;
                }
                else if (state == 10)
                {
                    instruction.Author = token;
                    state = 1;
                }
                else if (state == 11)
                {
                    instruction.Version = token;
                    state = 1;
                }
                else if (state == 12)
                {
                    instruction.Participants.WithParticipant(token, role);
                    state = 1;
                }
                else if (state == 13)
                {
                    // A service added by -s carries only its kind, with no location.
                    instruction.Services = instruction.Services ?? new List<ServiceDescriptor>();

                    instruction.Services.Add(new ServiceDescriptor { ServiceKind = token });

                    state = 1;
                }
                else if (state == 14)
                {
                    // States 14 and 15 take a service kind and then a location as two successive
                    // tokens, adding one descriptor with both.
                    serviceKind = token;
                    state = 15;
                }
                else if (state == 15)
                {
                    instruction.Services = instruction.Services ?? new List<ServiceDescriptor>();
                    instruction.Services.Add(new ServiceDescriptor { ServiceKind = serviceKind, Location = token });
                    state = 1;
                }
                else if (state == 16)
                {
                    // Like -r, but the locator goes into CatalogRepositories. An unresolvable URI
                    // is ignored.
                    instruction.WithRepository(token, forcatalog: true);
                    state = 1;
                }
                else if (state == 17)
                {
                    // @PRIVATE : the predictable publication identifier -- use only for development!
                    instruction.PublicationIdentifier = token;
                    state = 1;
                }
            }
            // Returns the instance even when no option was given. Which properties are required is
            // only checked in ExecuteAsync.
            return instruction;
        }


        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var isdirectorygiven = false;
            // Author and repository checks run first, so a missing author, missing repository or
            // unwritable repository throws before any collection is mounted or any property is
            // changed.
            var author = this.EnsureAuthor(ic);
            var repositories = await this.EnsureRepositories(ic);
            // The author is only added when absent, so a role given for the author with -p, -pa,
            // -pr or -po is kept.
            if (this.Participants.GetParticipant(author.UserName) == null)
            {
                this.Participants.WithParticipant(author.UserName, SharingRole.Owner);
            }
            // This must run after the owner is added, because an implied conversation URI is built
            // from all participant names, including the author.
            await this.ImplyWorkingDirectory(ic);
            var mbuilder = this.CreateManifestBuilder(ic, author, repositories);
            // TryAnalyseWorkingDirectory also counts an implied working directory, so frames and
            // conversations with a derived mount path count as given.
            isdirectorygiven = this.TryAnalyseWorkingDirectory(ic, mbuilder);
            switch (this.Kind)
            {
                case ManifestKind.UserManifest:
                    this.Check(!isdirectorygiven, "E4950-02: working directory not supported.");
                    // For user manifests, the builder projects from contacts/<user name> under the
                    // "@" collection when that path exists. Otherwise only a warning is printed
                    // and the builder keeps its defaults.
                    var entry = ic.Collections.OpenCollection(new[] { "@" }, false);
                    if (entry != null && entry.FS.IO.Exists("contacts/" + author.UserName))
                    {
                        mbuilder.Projector = entry.FS;
                        mbuilder.WorkingDirectory = "contacts/" + author.UserName;
                        this.Trace(this.Verbose, "M4514-11: using existing contact directory.");
                    }
                    else
                    {
                        this.Warning(this.Verbose, "M4515-12: contact directory not available.");
                    }
                    break;
                case ManifestKind.RepositoryManifest:
                    this.Check(!isdirectorygiven, "E4950-02: working directory not supported.");
                    break;
                case ManifestKind.ChatConversation:
                case ManifestKind.PublicationFrame:
                case ManifestKind.Message:
                    // accept missing working directory for now
                    break;
                case ManifestKind.SharedFolder:
                case ManifestKind.GroupManifest:
                // Every kind not listed above, including the default, requires a working
                // directory. Without one, Check stops execution with E4507-06.
                default:
                    // 'publish -m ...'
                    this.Check(isdirectorygiven, "E4507-06: working directory required.");
                    break;
            }
            // CollectionURI is final at this point. It was set explicitly, implied in
            // ImplyWorkingDirectory, or taken from an existing mount or directory.
            mbuilder.WithCollectionURI(this.CollectionURI);
            mbuilder.WithServices(this.Services);
            if (this.MainContentURI != null)
            {
                mbuilder.WithManifestPropertyText("MainContentURI", this.MainContentURI);
            }
            mbuilder.WithIncludeFiles(this.IncludeFiles, IncludeDisposition.Attachment);
            if (this.References != null)
            {
                mbuilder.References = this.References;
            }
            // Validation runs after all inputs are applied and before the trace and the chosen
            // action, so an invalid manifest is never concealed, queried or published.
            mbuilder.Validate();
            this.Trace(this.Verbose, "M4507-07: DORLERIA instruction PUBLISH:",
                                        mbuilder.ManifestToPublish.ToDebugString(),
                                        mbuilder.ChangeSet.ToDebugString(),
                                        new
                                        {
                                            this.Kind,
                                            WorkingDirectory = mbuilder.WorkingDirectory,
                                            ContentType = mbuilder.ContentType,
                                            Repo = mbuilder.Repositories.ToList()
                                        }.ToDebugString());
            // Copies back the identifier the builder holds, which may differ from the --pubid
            // value, so callers can read the identifier that was used.
            this.PublicationIdentifier = mbuilder.PublicationIdentifier;
            // "conceal" recalls the publication and "query" prints the current results. Any other
            // Action, including null, publishes.
            if (this.Action == "conceal")
            {
                ic.Print("M4513-18: concealing " + mbuilder.Kind.ToString().Quote() + " ...");
                await DORLERIAPublisher.Recall(mbuilder);
            }
            else if (this.Action == "query")
            {
                var prlist = await DORLERIAPublisher.Query(mbuilder);
                ic.PrintPublicationResults(prlist);
            }
            else
            {
                await this.PublishWork(ic, mbuilder);
            }
        }

        /// <summary>
        /// Only acts when no collection URI is set. Frames get a newly created URI. Conversations
        /// get one derived from the discriminator and the user names of all participants, so a
        /// different participant list gives a different URI. Other kinds leave it null.
        /// </summary>
        private void ImplyCollectionURI()
        {
            if (this.CollectionURI == null)
            {
                switch (this.Kind)
                {
                    case ManifestKind.PublicationFrame:
                        var uri = PublicationOperations.CreateCollectionURI();
                        this.SetCollectionURI(uri, "implicit-publication");
                        break;
                    case ManifestKind.ChatConversation:
                        if (this.Participants != null)
                        {
                            var discriminator = this.Discriminator;
                            var suffix = PublicationOperations.BuildConversationURI(discriminator, this.Participants.Participants.Select(p => p.UserName));
                            this.SetCollectionURI(suffix, "implicit-conversation");
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The first value wins. Setting the same value again does nothing, while a different value
        /// only produces a warning. For example, "a" from "existing-mount" followed by "b" from
        /// "existing-directory" warns and keeps "a".
        /// </summary>
        private void SetCollectionURI(string argument, string origin)
        {
            if (this.CollectionURI == null)
            {
                this.CollectionURI = argument;
                this.CollectionURIOrigin = origin;
                this.Trace(this.Verbose, "M4950-07: using collection-uri " + argument.Quote() + " from [" + origin + "].");
            }
            else if (!this.CollectionURI.Equals(argument))
            {
                this.Warning(true, "W5138-04: found collection-uri clash between " + this.CollectionURI + " from " + this.CollectionURIOrigin + " and " + argument + " from " + origin + "; ignored latter.");
            }
        }

        /// <summary>
        /// Queries the monitor status of all repositories concurrently. If any of them lacks write
        /// access, it throws one exception listing the locations of all such repositories.
        /// </summary>
        private async Task CheckRepositoryAccess(IInstructionContext ic, IRepositoryLocator[] repositories)
        {
            var repmon = ic.Collections.Repositories;
            var monitors = await Task.WhenAll(repositories.Select(r => repmon.GetMonitorStatus(r)));
            var unwritable = monitors.Where(m => this.IsRepositoryWritable(m) != true);
            if (unwritable.Any())
            {
                throw new RepositoryAccessException("E4951-13: repository write access denied: " + unwritable.Select(r => r.Location).ToSeparatorList());
            }
        }

        /// <summary>
        /// Only a session whose GeneralAccess is "Write" or "Owner" counts as writable. A missing
        /// session or any other value gives false.
        /// </summary>
        private bool IsRepositoryWritable(RepositoryMonitorStatus status)
        {
            var flag = false;
            switch (status.Session?.GeneralAccess)
            {
                case "Write":
                case "Owner":
                    flag = true;
                    break;
                default:
                    break;
            }
            return flag;
        }

        /// <summary>
        /// With no working directory, frames and conversations get a mount path derived from the
        /// collection URI, and the collection is created when that path does not exist. With an
        /// explicit directory, the collection mounted there is inspected instead.
        /// </summary>
        private async Task ImplyWorkingDirectory(IInstructionContext ic)
        {
            var mountpath = null as string;
            if (this.WorkingDirectory == null)
            {
                // Must run before the mount path is built, because BuildConversationMountPath
                // reads CollectionURI.
                this.ImplyCollectionURI();
                switch (this.Kind)
                {
                    case ManifestKind.PublicationFrame:
                        mountpath = PublicationOperations.BuildConversationMountPath(this.CollectionURI, this.Kind);
                        break;
                    case ManifestKind.ChatConversation:
                        // Conversations pass ManifestKind.Unspecified where frames pass their own
                        // kind.
                        mountpath = PublicationOperations.BuildConversationMountPath(this.CollectionURI, ManifestKind.Unspecified);
                        break;
                    default:
                        break;
                }
                // Kinds other than frame and conversation leave WorkingDirectory null here.
                if (mountpath != null)
                {
                    this.WorkingDirectory = new PathSpecModel(mountpath);
                    if (!ic.Collections.Exists(this.WorkingDirectory.Segments))
                    {
                        this.Trace(true, "M4950-08: use [CollectionMountInstruction] for " + this.WorkingDirectory.PathString + " -> " + this.CollectionURI + " ...");
                        var collection = new CollectionMountInstruction();
                        collection.CollectionURI = this.CollectionURI;
                        collection.MountPath = this.WorkingDirectory.PathString;
                        // With CreateIf set, the mount instruction may create the collection at
                        // this path rather than only attach an existing one.
                        collection.CreateIf = true;
                        this.Trace(this.Verbose, "M5107-11: collection " + this.CollectionURI.Quote() + " creating in " + this.WorkingDirectory.PathString.Quote() + " ...");
                        await collection.ExecuteAsync(ic);
                    }
                    else
                    {
                        // the directory exists and perhaps contains a collection mount
                    }
                }
            }
            else
            {
                var entry = ic.Collections.OpenCollection(this.WorkingDirectory.Segments, true);
                if (entry != null)
                {
                    // The suffix is the part of the working directory below the mount point. With
                    // a mount at ["f","x"] and a working directory ["f","x","pic"], the suffix is
                    // ["pic"], which only a Message may use. An empty suffix means the directory
                    // is the mount itself, and its URI is adopted.
                    var suffix = this.WorkingDirectory.Segments.Skip(entry.PresentationPath.Length);
                    if (suffix.Any())
                    {
                        // directory has been specified and guarded by a collection mount point
                        switch (this.Kind)
                        {
                            case ManifestKind.Message:
                                // publish 'ab/cd -m message' or publish 'frame/some-other-file' -m message
                                break;
                            default:
                                throw new NotSupportedException("E5138-05: cannot publish " + this.Kind + " in collection subdirectory.");
                        }
                    }
                    else
                    {
                        SetCollectionURI(entry.CollectionURI, "existing-mount");
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether a working directory was applied to the builder. A local path is rejected
        /// before anything is applied.
        /// </summary>
        private bool TryAnalyseWorkingDirectory(IInstructionContext ic, DORLERIAManifestBuilder mbuilder)
        {
            var used = false;
            if (this.WorkingDirectory != null)
            {
                if (this.WorkingDirectory.IsLocal)
                {
                    throw new NotSupportedException("E4522-11: local publication not supported.");
                }
                this.ApplyWorkingDirectory(ic, mbuilder);
                used = true;
            }
            else
            {
                // manifest kind is not taken into account
            }
            return used;
        }

        /// <summary>
        /// Copies the instruction's values into a new builder that has the repositories and the
        /// context's collections as workspace. Optional properties are set only when non-null.
        /// </summary>
        private DORLERIAManifestBuilder CreateManifestBuilder(IInstructionContext ic, ISecurityContext author, IEnumerable<IRepositoryLocator> repositories)
        {
            var mbuilder = new DORLERIAManifestBuilder().WithRepositories(repositories).WithWorkspace(ic.Collections);
            mbuilder.Author = author;
            mbuilder.Kind = this.Kind;
            mbuilder.PublicationDate = this.PublicationDate;
            mbuilder.MessageIntent = this.MessageIntent;
            mbuilder.Sharing = this.Participants;
            mbuilder.DisplayName = this.DisplayName;
            mbuilder.Description = this.Description;
            mbuilder.Keywords = this.Keywords;
            mbuilder.EnableComments = this.EnableComments;
            mbuilder.PublicationIdentifier = this.PublicationIdentifier;
            // != on interface types compares references, so "Owner" is written whenever the signer
            // is a different object from the author.
            if (this.AttachmentSigner != null && this.AttachmentSigner != author)
            {
                mbuilder.SetPropertyText("Owner", this.AttachmentSigner.UserName);
            }
            if (this.Version != null)
            {
                // this is for internal housekeeping, not for external *Manifest.Version
                mbuilder.SetPropertyText("Version", this.Version);
            }
            if (this.LogoURI != null)
            {
                mbuilder.WithLogoURI(this.LogoURI);
            }
            if (this.RevenueAccountURI != null)
            {
                mbuilder.SetPropertyText("RevenueAccountURI", this.RevenueAccountURI);
            }
            return mbuilder;
        }

        /// <summary>
        /// Two independent phases: publish when the builder requires it, then save the manifest
        /// when it can be saved. A failure while publishing throws before the save is attempted.
        /// </summary>
        private async Task PublishWork(IInstructionContext ic, DORLERIAManifestBuilder mbuilder)
        {
            if (mbuilder.IsPublicationRequired)
            {
                if (this.Verbose == true)
                {
                    ic.Print("M4504-21: publishing " + mbuilder.Kind.ToString().Quote() + " ...");
                }
                var resolver = new DORLERIACertificateResolver(ic.Collections);
                ic.Collections.TryGetService<IPublicationManager>(out var pubman);
                // The identifier is read before publishing and is used to invalidate its cached
                // trust entry afterwards.
                var pubid = mbuilder.PublicationIdentifier;
                var result = await DORLERIAPublisher.Publish(mbuilder, resolver, ic.Collections.ManifestCache, this.AttachmentSigner, pubman);
                if (this.Verbose)
                {
                    ic.PrintPublicationResults(result);
                }
                ic.Collections.Trust.Invalidate(pubid);
                // Catalog registration starts only after the trust entry is invalidated. A failed
                // registration throws after the publication itself has already been made.
                await this.RegisterPublications(mbuilder, result);
            }

            // Saving does not depend on the publish phase. A builder that needs no publication can
            // still have its manifest saved.
            if (mbuilder.CanManifestBeSaved)
            {
                if (this.Verbose == true)
                {
                    ic.Print("M4514-09: capturing manifest ...");
                }
                this.Trace(this.Verbose, "M4532-16: DORLERIA capture MANIFEST " + mbuilder.Kind.ToString() + " to " + mbuilder.WorkingDirectory.Quote() + ":",
                                            mbuilder.ManifestToCapture.ToDebugString());

                mbuilder.Save();
                // the folder's manifest entry may have been read before its manifest existed
                if (this.WorkingDirectory != null)
                {
                    ic.Collections.ManifestCache.Invalidate(this.WorkingDirectory.Segments, false);
                }
            }
            else
            {
                this.Warning(this.Verbose, "W4514-05: manifest was not captured.");
            }
        }

        /// <summary>
        /// Explicit repositories take priority. Otherwise the context's single current repository
        /// is used. With neither, RepositoryMissingException is thrown.
        /// </summary>
        private IEnumerable<IRepositoryLocator> GetRepositories(IInstructionContext ic)
        {
            IEnumerable<IRepositoryLocator> repositories;
            if (this.Repositories?.Any() == true)
            {
                repositories = this.Repositories;
            }
            else if (ic.GetRepository() is IRepositoryLocator repo)
            {
                repositories = new [] { repo };
            }
            else
            {
                throw new DORLERIA.Exceptions.RepositoryMissingException("E4515-09: repository required.");
            }
            return repositories;
        }

        /// <summary>
        /// The path must resolve to a collection entry with user-visible stats, otherwise
        /// FileNotFoundException is thrown. The builder gets the collection's file system and a
        /// working directory relative to that collection. For example, a mount at ["d"] and a path
        /// ["d","img"] give "img".
        /// </summary>
        private void ApplyWorkingDirectory(IInstructionContext ic, DORLERIAManifestBuilder mbuilder)
        {
            var stats = ic.Collections.GetStats(out var entry, this.WorkingDirectory.Segments);
            if (entry != null && stats?.IsUserVisible() == true)
            {
                mbuilder.Projector = entry.FS;
                var suffix = this.WorkingDirectory.Segments.Skip(entry.PresentationPath.Length).ToArray();
                mbuilder.WorkingDirectory = suffix.ToPath();
                // An empty suffix means the path is the collection root, so the collection's URI
                // becomes the collection URI unless one is already set.
                if (suffix.Length == 0)
                {
                    // 'publish dak/ ...' or 'publish my-image -i*' inside 'c/d/f* frame.
                    this.SetCollectionURI(entry.CollectionURI, "existing-directory");
                }
            }
            else
            {
                throw new System.IO.FileNotFoundException("E4522-12: object " + this.WorkingDirectory.Segments.ToRootedPath().Quote() + " was not found or cannot be published.");
            }
        }

        /// <summary>
        /// Does nothing when CatalogRepositories is null. Otherwise it registers with all catalog
        /// repositories concurrently, and any failure faults the awaited WhenAll.
        /// </summary>
        private async Task RegisterPublications(DORLERIAManifestBuilder mbuilder, PublicationResultCollection result)
        {
            if (this.CatalogRepositories is OrderedSet<IRepositoryLocator> publishers)
            {
                this.Trace(true, "R4981-11: register at publisher(s) ...");

                var tasks = publishers.Select(r => this.RegisterPublication(mbuilder, r));
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Sends the publication identifier, the locations of the builder's repositories and the
        /// publication date to one catalog repository. They are serialized into a ManifestRequest
        /// with action "register" and sent through the repository's client on behalf of the author.
        /// A non-null ErrorMessage in the deserialized response is wrapped in
        /// PublicationRegistrationException with that repository's location.
        /// </summary>
        private async Task RegisterPublication(DORLERIAManifestBuilder mbuilder, IRepositoryLocator repo)
        {
            ICUBEBinarySerializer s = DRATAVEL.DRATAVELFactory.GetSerializer();
            repo.GetRepositoryService(out ICUBE4365Client client, mbuilder.Author);

            var qp = new DRATAVEL.Data.PublisherRequest();
            qp.PublicationIdentifier = mbuilder.PublicationIdentifier;
            qp.Repositories = mbuilder.Repositories.Select(r => r.Location).ToList();
            qp.PublicationDate = mbuilder.PublicationDate;
            var qm = new DRATAVEL.Data.ManifestRequest();
            qm.ContentType = "cube/people-4981";
            qm.Content = s.SerializeToArray(qp);
            qm.Action = "register";
            var roundTripped = s.DeserializeFromBuffer<DRATAVEL.Data.PublisherRequest>(qm.Content);
            var rm = await client.Manifest(qm);
            var rp = s.DeserializeFromBuffer<DRATAVEL.Data.PublisherResponse>(rm.Content);
            if (rp.ErrorMessage is string errormessage)
            {
                var error = ExceptionExtensions.ParseSummaryErrorMessage(null, errormessage, typeof(ManifestRegistrationException));
                throw new PublicationRegistrationException("E5030-03: publication " + mbuilder.PublicationIdentifier.Quote() + " at " + repo.Location.Quote() + " failed.", error);
            }
        }

        /// <summary>
        /// Materializes the repositories into an array so that the emptiness check and the
        /// concurrent access check use the same items. This throws either for no repositories or
        /// for any repository without write access.
        /// </summary>
        private async Task<IRepositoryLocator[]> EnsureRepositories(IInstructionContext ic)
        {
            var repositories = this.GetRepositories(ic).ToArray();
            if (repositories.Any() != true)
            {
                throw new ArgumentException("E4951-12: repository required.");
            }
            await this.CheckRepositoryAccess(ic, repositories);
            return repositories;
        }

        /// <summary>
        /// Resolves the Author property through the context's security lookup and throws when no
        /// security context is returned.
        /// </summary>
        private ISecurityContext EnsureAuthor(IInstructionContext ic)
        {
            var author = ic.GetSecurity(this.Author);
            if (author == null)
            {
                throw new ArgumentException("E4515-20: publication author required.");
            }
            return author;
        }
    }
}
