/*
 * Defines the shell's commands, each tagged with a CommandName attribute listing the names it
 * answers to. Each has a static Parse that turns argument tokens into an instance, and an Execute
 * or ExecuteAsync that acts through the IInstructionContext. Parse methods walk the tokens in
 * order: switches starting with "-" set flags or change how the next token is read, and other
 * tokens become paths, search terms or content. Execute methods get file system projectors,
 * security contexts, collections or services from the context, and report through ic.Print. The
 * commands cover contact lookup, copy and move, delete with publication recall, directory creation
 * and listing, file writing, diagnostics (devices, communication, log, statistics, trace) and help
 * text read from assembly resources.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Management;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Collections;
using Common.Statistics;
using Communication.Monitoring;
using SOLDATRA.BlockDevices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;



namespace DORLERIA.Shell.Model
{
    //
    // utility commands
    // this defines instructions from help or from processing command line arguments if any.
    //

    //
    // contact-lookup
    //

    [CommandName("contact-lookup", "cad")]
    internal class ContactLookupInstruction : InstructionModelAsync
    {
        // shell contact-lookup "person1" "person 2" -r test -c 
        // -c = contact add
        // -r = select repository by name ...

        public string ActorUserName { get; set; }

        /// <summary>
        /// Set by the -c switch; when true, ExecuteAsync adds every matched entry in Results to the
        /// contact manager after the search.
        /// </summary>
        public bool ShouldAddToContacts { get; set; }

        /// <summary>
        /// Filled from -r arguments through RepositoryManager.Lookup; when left empty, ExecuteAsync
        /// searches the context's default repositories instead.
        /// </summary>
        public OrderedSet<IRepositoryLocator> Repositories { get; }

        /// <summary>
        /// Filled by ExecuteAsync with the cached manifest entries that pass the user-manifest and
        /// UPN check; starts empty on each new instance.
        /// </summary>
        public List<IManifestEntry> Results { get; }

        /// <summary>
        /// Each plain token is used twice: hashed to SHA-256 as a search anchor, and compared as
        /// text against the UPN of each found manifest.
        /// </summary>
        public OrderedSet<string> SearchArguments { get; }

        /// <summary>
        /// State 1 reads switches and search terms; "-r" moves to state 2 so the next token is read
        /// as a repository name, then returns to state 1. Example: tokens "alice" "-r" "test" "-c"
        /// give SearchArguments {alice}, one repository and ShouldAddToContacts true. Any other
        /// token starting with "-" throws. A trailing "-r" with no name after it leaves state 2 and
        /// adds nothing.
        /// </summary>
        public static ContactLookupInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            ContactLookupInstruction instruction = new ContactLookupInstruction();

            foreach (string token in tokens)
            {
                switch (state)
                {
                    case 1:
                        switch (token)
                        {
                            case "-r":
                                state = 2;
                                break;
                            case "-c":
                                instruction.ShouldAddToContacts = true;
                                break;
                            default:
                                if (token.StartsWith("-"))
                                {
                                    throw new ArgumentException("E4953-10: lookup switch " + StringExtensions.Quote(token) +
                                        " was not accepted.");
                                }

                                instruction.SearchArguments.Add(token);

                                break;
                        }
                        break;
                    case 2:
                        // The token after "-r" is resolved by name here, while parsing, not at
                        // execution time.
                        instruction.Repositories.Add(RepositoryManager.Lookup(token));
                        state = 1;
                        break;
                        
                }
            }

            return instruction;
        }

        /// <summary>
        /// The get-only collections are created here once so Parse and ExecuteAsync can add to them
        /// directly.
        /// </summary>
        public ContactLookupInstruction()
        {
            Repositories = new OrderedSet<IRepositoryLocator>();
            SearchArguments = new OrderedSet<string>();
            Results = new List<IManifestEntry>(); 
        }

        /// <summary>
        /// Chooses repositories, resolves the actor, hashes the search terms into anchors, runs a
        /// publication search, and keeps only user manifests whose UPN equals a search term. It
        /// prints each kept entry and, with -c, adds each one to the contacts.
        /// </summary>
        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            IPublicationManifest? manifest;
            String? upn;
            // Explicit -r repositories take precedence; defaults from the context are used only
            // when none were given.
            IEnumerable<IRepositoryLocator> repositories = Repositories.Any() ? Repositories : ic.GetDefaultRepositories();
            global::Security.Context.ISecurityContext actor = ic.GetSecurity(this.ActorUserName, false);

            // Checked after the fallback, so this throws only when neither -r nor the context
            // supplied a repository.
            if (!repositories.Any())
            {
                throw new ArgumentException(@"E4523-11: repository required.");
            }

            // search it!
            byte[][] anchors = SearchArguments.Select(e => e.ToSHA256()).ToArray();

            // The count printed is the number of anchors, one per search term.
            ic.Print("-- searching " + anchors.Length + " anchor(s) ...");

            // The search runs with the RAC obtained for the resolved actor, over the chosen
            // repositories and anchors, and is awaited until Start completes.
            DORLERIA.Publications.Data.PublicationSearchResult pr =
                await new DORLERIA.Publications.SearchTask(ic.GetRAC(actor))
                    .WithRepositories(repositories)
                    .WithAnchors(anchors)
                    .Start();


            ic.Print("-- found " + pr.Manifests.Length + " manifest(s) ...\n" +
                pr.Manifests.ToDebugString(), LogSeverity.unspecified);

            foreach (Publications.Data.PublicationManifestHeader mheader in pr.Manifests)
            {
                // The search returns only headers; the full manifest entry is fetched from the
                // manifest cache by its content key.
                IManifestEntry? mentry = await ic.Collections.ManifestCache.GetSearchEntry(mheader.ContentKey);
                // A hash match alone is not enough: the entry must have a manifest, be a user
                // manifest, carry a UPN property, and that UPN must be one of the search terms.
                // Any entry failing a step is skipped without output.
                if (mentry != null &&
                    (manifest = mentry?.Manifest) != null &&
                    manifest.Template == ManifestKind.UserManifest &&
                    (upn = manifest.GetPropertyText(@"UPN")) != null &&
                    SearchArguments.Contains(upn))
                {
                    // The UPN is padded left-aligned to 36 characters so display names line up in
                    // a column.
                    ic.Print($"D4953-12: {upn,-36}|{manifest.DisplayName}");

                    Results.Add(mentry);
                }
            }

            // do the thing ...
            if (ShouldAddToContacts)
            {
                IContactManager contacts;
                // The contact manager is an optional service; its absence fails only when -c was
                // given, and only after the search results were already printed.
                if (!ic.Collections.TryGetService< IContactManager>(out contacts))
                {
                    throw new NotSupportedException("E4953-15: contacts management not supported.");
                }

                // Entries are added in the order the search returned their headers.
                foreach (IManifestEntry mentry in Results)
                {
                    await contacts.Add(mentry, true);
                } 
               
            }

        }

    }

    //
    // copy
    //

    [CommandName(@"copy", @"move")]
    public class CopyInstruction : InstructionModel
    {
        /// <summary>
        /// The first path token given to Parse; Execute requires it.
        /// </summary>
        public PathSpecModel Source { get; set; }

        /// <summary>
        /// The second path token given to Parse; a third path token makes Parse throw.
        /// </summary>
        public PathSpecModel Destination { get; set; }

        public bool DeleteAfter { get; set; } // move = copy + delete.

        /// <summary>
        /// Set by -ox or --overwrite-existing; when false, Execute throws if the final destination
        /// resolves to an existing file.
        /// </summary>
        public bool Overwrite { get; set; }

        public CopyInstruction()
        {
        }

        public CopyInstruction(PathSpecModel origin, PathSpecModel destination)
        {
            this.Source = origin;
            this.Destination = destination;
        }

        /// <summary>
        /// A "-l" switch marks only the next path token as local, and the flag resets once that
        /// path is taken. Example: "copy a -l C:\tmp" gives a remote source a and a local
        /// destination C:\tmp. Unknown switches throw. state stays 1 throughout, so every token
        /// goes through the same branch.
        /// </summary>
        public static CopyInstruction Parse(IEnumerable<string> tokens, String command)
        {
            int state = 1;
            CopyInstruction instruction;
            bool fLocal = false;

            instruction = new CopyInstruction();
            // The command word decides copy versus move; only the exact name "move" sets
            // DeleteAfter.
            instruction.DeleteAfter = (command == "move");

            foreach (string token in tokens)
            {
                if (state == 1)
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-l": // locality switch ...
                                fLocal = true;
                                break;

                            case "-ox":
                            case "--overwrite-existing":
                                instruction.Overwrite = true;
                                break;

                            case "-v":
                            case "--verbose":
                                instruction.Verbose = true;
                                break;

                            default:
                                throw new ArgumentException(
                                    @"E4520-09: option " + StringExtensions.Quote(token) +
                                    " was not supported.");
                        }
                    }
                    else
                    {
                        if (instruction.Source == null)
                        {
                            instruction.Source = new PathSpecModel(token, fLocal);
                            fLocal = false;
                        }
                        else
                        if (instruction.Destination == null)
                        {
                            instruction.Destination = new PathSpecModel(token, fLocal);
                            fLocal = false;
                        }
                        else
                        {
                            throw new ArgumentException(@"E4520-16: destination was already given.");
                        }
                    }
                }
            }

            return instruction;
        }

        /// <summary>
        /// Stats the source and reads it into a change set, then stamps one incarnation time on all
        /// elements. It works out the final destination name, checks for an existing file unless
        /// Overwrite is set, and prefixes remote destination paths. For a move, it may add a
        /// delete, and then writes the change set through the destination projector.
        /// </summary>
        public override void Execute(IInstructionContext ic)
        {
            Required(this.Source != null, @"E4520-22: source required.");
            Required(this.Destination != null, @"E4520-23: destination required.");

            ChangeSet? chset;
            // The source projector is chosen by the source's locality; the destination projector
            // comes from GetDestinationProjector, which treats local destinations differently.
            IFileSystemProjector sfs = ic.GetProjector(this.Source!.IsLocal);
            IFileSystemProjector dfs = this.GetDestinationProjector(ic);
            PathSpecModel? destination_overridden, destination, destination_overridden_final;
            Template dest_disposition, source_disposition;
            Change? source;
            String source_path = this.Source.PathString;
            DateTime? uniqueTime;
            // A null stat means the source does not exist, reported below as not found.
            Change? sChange = sfs.Stats(source_path);

            if (sChange != null)
            {
                source_disposition = sChange.Kind;

                // For a single file, the read includes the file element itself, so the change set
                // holds exactly that one element, which is picked out later as source.
                if (sChange.Kind == Template.file)
                {
                    destination_overridden = PathSpecModel.GetContainer(this.Source);
                    chset = sfs.IO.Read(new ReadOptions(source_path) {IncludeSelf = true});
                }
                else if (sChange.Kind.IsContainer())
                {
                    // For a container, only its contents are read, so they are written directly
                    // under the destination path.
                    destination_overridden = this.Source;
                    chset = sfs.IO.Read(new ReadOptions(source_path));
                }
                else
                {
                    // A source that exists but is neither a file nor a container cannot be copied.
                    throw new FileNotFoundException(
                        @"E4520-21: object " + source_path.Quote() + " can not be copied.");
                }
            } 
            else
            {
                throw new FileNotFoundException(
                    @"E4274-02: file " + source_path.Quote() + " was not found.");
            }

            // * gather all incarnations
            
            uniqueTime = UniqueTimeSource.GetUniqueTime();

            // All elements get the same unique time, so everything written by this copy shares one
            // incarnation.
            foreach (Change ch in chset.Elements)
            {
                ch.WithIncarnation(uniqueTime);
            }

            // * determine the target file name etc ...

            source = source_disposition == Template.file ? chset.Elements.TheOneAndOnly() : null;
            destination = destination_overridden = this.Destination!;
            // A local destination is treated as a directory without a stat, because
            // GetDestinationProjector already required it to be an existing directory and rooted
            // the projector there.
            dest_disposition = destination.IsLocal
                ? Template.directory
                : this.GetDestinationDisposition(dfs, destination);
            destination_overridden_final = destination_overridden;

            this.Trace(this.Verbose, @"M5120-11: destination " + destination.PathString.Quote() +
                       @" disposition " + dest_disposition + @" " + source?.Name);

            // Renaming logic applies only to a single-file source; container contents keep their
            // names.
            if (source != null)
            {
                // Copying a file into a directory keeps its name: copy a/b.txt to docs gives final
                // path docs/b.txt. The disposition is queried again for that path so an existing
                // docs/b.txt is caught by the overwrite check; for a local destination only the
                // name is queried, relative to the projector root.
                if (dest_disposition == Template.directory)
                {
                    destination_overridden_final = PathSpecModel.Combine(destination, source.Name);
                    dest_disposition = this.GetDestinationDisposition(dfs, destination.IsLocal
                        ? PathSpecModel.FromPath(new[] { source.Name })
                        : destination_overridden_final);
                }
                else
                // * otherwise, destination name is overridden by the given destination file name ...
                {
                    // Otherwise the destination's last segment becomes the new file name: copy
                    // a/b.txt to docs/c.txt writes into docs with the element renamed to c.txt.
                    this.Trace(this.Verbose, @"M5120-13: source " + source_disposition + @" -> " +
                               dest_disposition + @" ==> adjust.");

                    // * destination file / directory name is overridden by the implied destination name, and
                    // * the path changed accordingly.

                    string overriden_name = destination.Segments.Last();

                    destination = PathSpecModel.GetContainer(destination);

                    Change replacement = source.WithName(overriden_name);

                    // The renamed element replaces the original in the change set so the write
                    // uses the new name.
                    chset.RemoveElement(source);
                    chset.AddElement(replacement);

                    destination_overridden_final = PathSpecModel.Combine(destination, replacement.Name);
                    // Re-queried for the renamed path; if docs/c.txt does not exist the result is
                    // invalid, which passes the overwrite check.
                    dest_disposition = this.GetDestinationDisposition(dfs, destination_overridden_final);
                }
            }

            // Only an existing file blocks the copy; directory, invalid (missing) or any other
            // disposition lets it continue.
            if (!this.Overwrite)
            {
                switch (dest_disposition)
                {
                    case Template.file:
                        throw new ApplicationException
                            (@"E5120-12: destination " + destination_overridden_final.PathString.Quote() + " exists.");

                    case Template.directory:
                        break;
                }
            }

            if (!destination.IsLocal)
            {
                // * if destination is remote, the path must be prepended to the change set as a series of directories ...

                chset = chset.PrependPath(destination.Segments);
            }
            else
            {
                // * if destination is local, the projector root must be pointing to the destination.
                // when uploading, the destination path will automatically be prepended.
            }

            Change? delete = null;

            // For a move, a delete change for the source path is built after the copy elements are
            // final.
            if (this.DeleteAfter)
            {
                delete = ChangeSetFactory.Delete(this.Source.Segments);

                // When source and destination use the same projector object, the delete is
                // appended to the same change set so copy and delete go out in a single write.
                if (dfs == sfs)
                {
                    chset = chset.WithElement(delete);
                    delete = null;
                }
            }

            try
            {
                // Write returns the resulting change set, which replaces chset and is what the
                // trace shows.
                chset = dfs.IO.Write(chset, null);

                this.Trace(this.Verbose, "M4520-17: copy " + ($"{sfs.URI}/{source_path}").Quote() + " -> " +
                    ($"{dfs.URI}/{destination_overridden_final.PathString}").Quote() + " ...", chset.ToDebugString());
            }
            catch (Exception x)
            {
                // Failures are always traced at warning level, whatever Verbose is set to, and
                // then rethrown with the original stack trace preserved.
                this.Trace(true, LogSeverity.warning, "M4520-17: copy " + ($"{sfs.URI}/{source_path}").Quote() + " -> " +
                    ($"{dfs.URI}/{destination_overridden_final.PathString}").Quote() + " failed:", x, chset.ToDebugString());

                throw x.PreserveStackTrace();
            }

            if (delete != null)
            {
                this.Warning(true, @"R5119-01: TODO: delete on " + dfs.URI.Quote() + " skipped:", delete.ToDebugString(0));
            }
        }

        /// <summary>
        /// A local destination must be an existing directory, and a new local projector is rooted
        /// at it; a remote destination uses the context's remote projector.
        /// </summary>
        private IFileSystemProjector GetDestinationProjector(IInstructionContext ic)
        {
            IFileSystemProjector dfs;

            if (this.Destination!.IsLocal)
            {
                // this is the only exception to the otherwise used get projector method, given that
                // coping from a remote dir to a local dir is the reason.
                if (!Directory.Exists(this.Destination.PathString))
                    throw new DirectoryNotFoundException(@"E5056-18: local directory not found.");
                    
                dfs = new LocalFileSystemProjector(this.Destination.PathString);
            }
            else
            {
                dfs = ic.GetProjector(false);
            }

            return dfs;
        }

        /// <summary>
        /// Stats the path on the destination projector; a missing path yields Template.invalid, and
        /// the root is reported as a directory so copying into the root behaves like copying into
        /// any directory.
        /// </summary>
        private Template GetDestinationDisposition(IFileSystemProjector dfs, PathSpecModel destination)
        {
            Change? disp = dfs.IO.GetStats(destination.Segments);
            Template template = disp?.Kind ?? Template.invalid;

            template = template == Template.root ? Template.directory : template;

            return template;
        }
    }

    //
    // delete
    //

    [CommandName(@"delete", @"rm", @"del")]
    public class DeleteInstruction : InstructionModelAsync
    {
        public PathSpecModel? Path { get; set; }

        /// <summary>
        /// Defaults to true in the constructor and Parse never changes it; when true, existing
        /// publications are recalled before deleting instead of blocking it.
        /// </summary>
        public bool RecallIf { get; set; }


        public DeleteInstruction()
        {
            RecallIf = true;
        }

        /// <summary>
        /// Accepts exactly one path, always treated as remote; any switch throws, and a second path
        /// throws.
        /// </summary>
        public static DeleteInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            DeleteInstruction instruction = new DeleteInstruction();

            foreach (string token in tokens)
            {
                if (state == 1)
                {
                    if (token.StartsWith(@"-"))
                    {
                        throw new ArgumentException(@"E4520-09: option " + StringExtensions.Quote(token) +
                            " was not supported.");
                    }
                    else
                    {
                        if (instruction.Path != null)
                        {
                            throw new ArgumentException(@"E5108-03: multiple path not allowed.");
                        }

                        instruction.Path = new PathSpecModel(token, false);
                    }
                }
            }

            return instruction;
        }

        /// <summary>
        /// Looks up the manifest entry and its collection, recalls existing publications if the
        /// manifest is published, and then does one of three things. A path that names a whole
        /// collection is unmounted, a search result is discarded from the publication cache, and
        /// anything else is deleted through the file system.
        /// </summary>
        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            bool wasrecalled = false;

            // Path must be set and remote; both checks run before any lookup.
            this.Check(this.Path != null, @"E5108-04: path required.");
            this.Check(!this.Path!.IsLocal, @"E5108-07: local delete not supported.");

            global::Security.Context.ISecurityContext actor = ic.GetSecurity(null);
            ICollectionManager collections = ic.Collections;
            // The entry may be null for a path without a cached manifest; then manifest is null as
            // well.
            IManifestEntry? mentry = await collections.ManifestCache.GetEntry(Path.Segments);
            IPublicationManifest? manifest = mentry?.Manifest;

            // Entries whose source is the publication cache came from a search, so they are
            // removed from that cache rather than from storage.
            bool issearchresult = mentry?.Source is Publications.PublicationCacheManifestSource;
            bool ispublished = manifest.IsPublished();

            // relpath is what is left of the path after the collection's presentation path.
            // Example: presentation path [a] and path [a] leave an empty relpath, so the
            // collection itself is meant; path [a, b] leaves [b].
            ICollectionManagerEntry centry = collections.OpenCollection(Path.Segments, true);
            String[] relpath = Path.Segments.Skip(centry.PresentationPath.Length).ToArray();
            bool iscollection = relpath.Length == 0;

            if (ispublished)
            {
                Publications.Data.PublicationResultCollection prcol;

                // Existing publications are queried with the context's default actor, the same one
                // used for the recall below.
                prcol = await DORLERIAPublisher.Query(manifest!, actor);
                this.Trace(true, @"M5108-09: DELETE found existing publications:", prcol.ToDebugString());

                // A null or empty result list means nothing is published, so no recall happens.
                if (prcol.Results?.Any() ?? false)
                {
                    // With publications present, the delete proceeds only if recall is allowed.
                    if (!this.RecallIf)
                    {
                        throw new InvalidOperationException(@"E5108-10: publications exist.");
                    }

                    prcol = await DORLERIAPublisher.Recall(prcol.Results, actor);
                    wasrecalled = true;
                }
            }

            // Unmounting a whole collection ends the command; nothing is deleted from the file
            // system.
            if (iscollection)
            {
                await collections.UnMount(centry);
                ic.Print(@"E5108-21: collection " + centry.CollectionURI.Quote() + " unmounted.");
                return;
            }

            // get rid of temporary search results ...
            if (issearchresult)
            {
                DORLERIA.Publications.PublicationCache.Discard(this.Path.Segments);
            }
            else
            // typical remote delete with writeable file system ...
            {
                // Writability is checked only on this file-system branch; search results and
                // collection unmounts skip it.
                this.Check(centry.IsWritable, "E5108-20: collection is read-only.");

                // Still published without a recall here means publication state exists that blocks
                // the delete.
                if (!wasrecalled && manifest.IsPublished())
                {
                    throw new InvalidOperationException(
                        @"E5108-05: publication manifest " + manifest!.Template.ToString().Quote() + " exists.");
                }

                this.Trace(this.Verbose, "M5108-06: deleting " + this.Path.FileName.Quote() + " ...");

                IFileSystemProjector fs = ic.GetProjector(this.Path.IsLocal);

                // The path string is deleted through the projector for its locality, which the
                // earlier check made remote.
                fs.Delete(this.Path.PathString);
            }
        }

    }

    //
    // listing
    //

    [CommandName(@"device-listing", @"devices", @"ld")]
    class DeviceListingInstruction : InstructionModel
    {
        /// <summary>
        /// Takes no arguments; any tokens are ignored.
        /// </summary>
        public static DeviceListingInstruction Parse(IEnumerable<string> tokens)
        {
            return new DeviceListingInstruction();
        }

        public override void Execute(IInstructionContext ic)
        {
            // One anonymous object per block device container with its key, protection flag and
            // physical path, printed through ToDebugString.
            object list = BlockDeviceManager.Instance.Containers.Select(c => new { ck = c.ContainerKey, ip = c.IsProtected, pp = c.PhysicalPath });

            ic.Print(list.ToDebugString(), LogSeverity.unspecified);
        }
    }


    //
    // communication
    //
    
    [CommandName(@"communication", @"comms")]
    class DiagnosticCommunicationInstruction : InstructionModel
    {
        /// <summary>
        /// Takes no arguments; any tokens are ignored.
        /// </summary>
        public static DiagnosticCommunicationInstruction Parse(IEnumerable<string> tokens)
        {
            return new DiagnosticCommunicationInstruction(); 
        }

        public override void Execute(IInstructionContext ic)
        {
            ic.Print(this.GetCommunicationMonitorStatusAsText(), LogSeverity.unspecified);
        }

        private string GetCommunicationMonitorStatusAsText()
        {
            // One line per status; failed entries are marked with "#", the protocol is padded to 5
            // characters and the location to 50.
            return CommunicationMonitor.Status.Select(
                s => $"D5115-07: {(s.IsFailed ? "#" : " ")}|{s.Protocol,-5}|{s.Location,-50}|{s.Actor}").ToSeparatorList("\n");
        }
    }


    //
    // diagnostic-log
    //

    [CommandName(@"diagnostic-log", @"log")]
    class DiagnosticLogInstruction : InstructionModelAsync
    {
        /// <summary>
        /// Takes no arguments; any tokens are ignored.
        /// </summary>
        public static DiagnosticLogInstruction Parse(IEnumerable<string> tokens)
        {
            return new DiagnosticLogInstruction();
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public override Task ExecuteAsync(IInstructionContext ic)
        {
            ic.Print(this.GetLogStatusAsText(), LogSeverity.unspecified);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The state of the log the program writes to: its context and the severities it passes.
        /// </summary>
        private string GetLogStatusAsText()
        {
            // The current log context supplies application, machine and minimum severity; defaults
            // come from the static Log settings.
            var context = Common.Logging.LogContext.Current;

            return new[]
            {
                $"D5115-11: application      |{context.Application}",
                $"D5115-12: machine          |{context.MachineName}",
                $"D5115-13: minimum severity |{context.MinimumSeverity}",
                $"D5115-14: default severity |{Log.DefaultMinimumSeverity}",
                $"D5115-15: default format   |{Log.DefaultFormat}",
            }.ToSeparatorList("\n");
        }
    }


    //
    // statistics
    //

    [CommandName("statistics", "stats")]
    public class DiagnosticStatisticsInstruction : InstructionModel
    {
        /// <summary>
        /// Takes no arguments; any tokens are ignored.
        /// </summary>
        public static DiagnosticStatisticsInstruction Parse(IEnumerable<string> tokens)
        {
            return new DiagnosticStatisticsInstruction();
        }
        public override void Execute(IInstructionContext ic)
        {
            ic.Print(this.GetPerformanceCountersAsText(), LogSeverity.unspecified);
        }

        private string GetPerformanceCountersAsText()
        {
            // Counters are sorted by event key; each line has the count in a 6-wide column and the
            // average duration with six decimals in a 12-wide column.
            return PerformanceMonitor.Instance.GetStatus().OrderBy(s => s.EventKey).Select(e =>
                        $"D5043-06: {e.EventKey,-50}|{e.Count,6}|{e.AverageDuration.ToString(@"0.000000"),12}").ToSeparatorList("\n");
        }
    }


    //
    // diagnostic-trace
    //

    [CommandName(@"trace")]
    class DiagnosticTraceInstruction : InstructionModel
    {
        public OrderedSet<String> FlagsToEnable { get; }

        public OrderedSet<String> FlagsToDisable { get; }

        /// <summary>
        /// Switches set a mode for the names that follow: "-c", "--clear" and "--disable" send
        /// later names to the disable set, and "--enable" switches back. Unknown switches are
        /// ignored. Example: "a --disable b c --enable d" enables a and d and disables b and c.
        /// </summary>
        public static DiagnosticTraceInstruction Parse(IEnumerable<string> tokens)
        {
            bool FDEL = false;
            DiagnosticTraceInstruction instruction = new DiagnosticTraceInstruction();

            foreach (string token in tokens)
            {
                if (token.StartsWith(@"-"))
                {
                    switch (token)
                    {
                        case @"-c": // clear
                        case "--clear":
                        case "--disable":
                            FDEL = true;
                            break;

                        case "--enable":
                            FDEL = false;
                            break;
                    }
                }
                else
                {
                    if (FDEL)
                    {
                        instruction.FlagsToDisable.Add(token);
                    } 
                    else
                    {
                        instruction.FlagsToEnable.Add(token);
                    }
                }
            }

            return instruction;
        }

        /// <summary>
        /// Both sets are created here so Parse can add to them.
        /// </summary>
        public DiagnosticTraceInstruction()
        {
            FlagsToEnable = new OrderedSet<String>();
            FlagsToDisable = new OrderedSet<String>();
        }

        /// <summary>
        /// Enables are applied before disables, so a flag named in both sets receives the disable
        /// call last.
        /// </summary>
        public override void Execute(IInstructionContext ic)
        {
            ic.SetTraceFlags(true, this.FlagsToEnable.ToArray());
            ic.SetTraceFlags(false, this.FlagsToDisable.ToArray());
        }
    }


    //
    // directory-create
    //

    [CommandName(@"directory-create", @"mkdir")]
    public class DirectoryCreateInstruction : InstructionModel
    {
        public PathSpecModel? Path { get; set; }

        public DirectoryCreateInstruction()
        {
        }

        /// <summary>
        /// Accepts exactly one path, always treated as remote; any switch throws, and a second path
        /// throws.
        /// </summary>
        public static DirectoryCreateInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            DirectoryCreateInstruction instruction = new DirectoryCreateInstruction();

            foreach (string token in tokens)
            {
                if (state == 1)
                {
                    if (token.StartsWith(@"-"))
                    {
                        throw new ArgumentException(@"E4520-09: option " + StringExtensions.Quote(token) +
                            " was not supported.");
                    }
                    else
                    {
                        if (instruction.Path == null)
                        {
                            instruction.Path = new PathSpecModel(token, false);
                        }
                        else
                        {
                            throw new ArgumentException(@"E4520-10: path was already specified.");
                        }
                    }
                }
            }

            return instruction;
        }

        public override void Execute(IInstructionContext ic)
        {
            // Guards against an instance built without Parse or without a path token.
            if (this.Path == null )
            {
                throw new ArgumentException(@"E5143-10: missing path argument.");
            }
            
            // The projector is chosen by the path's locality, which Parse always sets to remote.
            IFileSystemProjector sfs = ic.GetProjector(Path.IsLocal);

            sfs.CreateDirectory(Path.PathString!);
        }
    }


    //
    // directory
    //

    [CommandName(@"directory-listing", @"ls", @"dir")]
    public class DirectoryListingInstruction : InstructionModel
    {
        /// <summary>
        /// Paths to list, in the order given; remote unless introduced by "-l".
        /// </summary>
        public List<PathSpecModel> PathList { get; }

        public bool Recurse
        {
            get; 
            set; 
        }

        public bool UseChangeSetFormat
        {
            get;
            set;
        }

        public bool UseXmlFormat
        {
            get;
            set;
        }

        public DirectoryListingInstruction()
            : base()
        {
            this.PathList = new List<PathSpecModel>();
        }

        /// <summary>
        /// Fluent helper that adds a remote path for code that builds the instruction without
        /// Parse.
        /// </summary>
        public DirectoryListingInstruction WithPath(String path)
        {
            this.PathList.Add(new PathSpecModel(path, false));

            return this;
        }

        /// <summary>
        /// Fluent helper that sets recursion for code that builds the instruction without Parse.
        /// </summary>
        public DirectoryListingInstruction WithRecurse(bool recurse)
        {
            this.Recurse = recurse;
            return this;
        }

        /// <summary>
        /// "-l" moves to state 2 so the next token is added as a local path, then state returns to
        /// 1. Other plain tokens are remote paths. Example: "ls -r -l C:\data docs" lists local
        /// C:\data and remote docs, recursively. Unknown switches throw.
        /// </summary>
        public static DirectoryListingInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            DirectoryListingInstruction instruction = new DirectoryListingInstruction();

            foreach (string token in tokens)
            {
                if (state == 1)
                {
                    if (token.StartsWith(@"-"))
                    {
                        switch (token)
                        {
                            case @"-l":
                                state = 2;
                                break;

                            case @"-r":
                                instruction.Recurse = true;
                                break;

                            case @"-x":
                                instruction.UseXmlFormat = true;
                                break;

                            case @"-c":
                                instruction.UseChangeSetFormat = true;
                                break;

                            default:
                                throw new ArgumentException(@"E4520-07: listing option " + StringExtensions.Quote(token) +
                                    " was not supported.");
                        }
                    }
                    else
                    {
                        instruction.PathList.Add(new PathSpecModel(token, false));
                    }
                }
                else if (state == 2)
                {
                    instruction.PathList.Add(new PathSpecModel(token, true));
                    state = 1;
                }
            }

            return instruction;
        }

        public override void Execute(IInstructionContext ic)
        {
            // With no paths given, one default PathSpecModel is listed, and it stays in PathList
            // afterwards.
            if (!this.PathList.Any())
            {
                this.PathList.Add(new PathSpecModel());
            }

            foreach (PathSpecModel p in this.PathList)
            {
                // A null path string becomes empty, which is what is stat'ed and read.
                string path_chars = p.PathString ?? string.Empty;

                // The rooted form is used only for the printed heading.
                String wk = PathBuilder.Parse(path_chars).ToRootedPath();

                IFileSystemProjector sfs = ic.GetProjector(p.IsLocal);

                ic.Print(@"-- listing of " + wk.Quote() + @":");

                // Stat first so a missing path and a non-container path give distinct errors.
                Change? dir = sfs.Stats(path_chars);

                if (dir != null)
                {
                    if (dir.Kind.IsContainer())
                    {
                        ChangeSet chs;
                        ReadOptions readoptions = new ReadOptions();

                        readoptions.Path = PathBuilder.Parse(path_chars).ToArray();

                        // Without -r, MaximumDepth 0 limits the read to depth zero of the
                        // directory.
                        if (!this.Recurse)
                            readoptions.MaximumDepth = 0;

                        chs = sfs.IO.Read(readoptions);

                        // XML output takes precedence over change-set format when both -x and -c
                        // are given; otherwise the context's own change set printer is used.
                        if (this.UseXmlFormat)
                        {
                            ic.Print(chs.ToXml());
                        }
                        else if (this.UseChangeSetFormat)
                        {
                            ic.Print(chs.ToDebugString());
                        }
                        else
                        {
                            ic.PrintChangeSet(chs);
                        }
                    }
                    else
                    {
                        // Throwing here also stops any remaining paths in PathList from being
                        // listed.
                        throw new DirectoryNotFoundException(
                            @"E4273-22: given path was not a directory.");
                    }
                }
                else
                {
                    throw new DirectoryNotFoundException(
                        @"E4273-23: directory " + path_chars.Quote() + " was not found.");
                }
            }

        }
    }


    //
    // write
    //

    [CommandName("file-write", "write")]
    class FileWriteInstruction : InstructionModel
    {
        public string? Content { get; set; }

        public PathSpecModel? FileName { get; set; }

        /// <summary>
        /// Defaults to Create in the constructor; the -a switch changes it to Append.
        /// </summary>
        public FileMode Mode { get; set; }

        public FileWriteInstruction()
        {
            Mode = FileMode.Create;
        }

        /// <summary>
        /// State 0 takes "-a" switches until the first other token, which becomes the file name;
        /// every later token is content. Example: "write -a notes.txt hello world" appends "hello
        /// world\r\n" to notes.txt. After the name, tokens starting with "-" are treated as
        /// content.
        /// </summary>
        public static FileWriteInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 0;
            FileWriteInstruction instruction;
            List<String> content = new List<string>();

            instruction = new FileWriteInstruction();

            foreach (string token in tokens)
            {
                switch (state)
                {
                    case 0:
                        switch (token)
                        {
                            case @"-a":
                                instruction.Mode = FileMode.Append;
                                break;

                            default:
                                instruction.FileName = new PathSpecModel(token, false);
                                state = 1;
                                break;
                        }
                        break;
                    case 1:
                        content.Add(token);
                        break;
                }
            }

            // Content is the tokens joined by single spaces plus CRLF, so with no content tokens
            // it is just "\r\n".
            instruction.Content = content.ToSeparatorList(" ") + "\r\n";
            
            return instruction;
        }

        public override void Execute(IInstructionContext ic)
        {
            

            // Always opens the file on the remote projector with the chosen mode; the content is
            // encoded as UTF-8 and the stream is disposed after the write.
            using (Stream strm = ic.GetProjector(false).OpenFile(this.FileName.PathString, this.Mode, FileAccess.ReadWrite))
            {
                strm.Write(this.Content.ToUTF8());
            }
        }

    }

    //
    // help
    //

    [CommandName("help")]
    class HelpInstruction : InstructionModel
    {
        public String? Topic
        {
            get;
            set;
        }

        public HelpInstruction()
            : base()
        {
        }


        public static HelpInstruction Parse(IEnumerable<string> tokens)
        {
            HelpInstruction instruction = new HelpInstruction();

            // Only the first token is used as topic; with no tokens the topic is null and the
            // general help is loaded.
            instruction.Topic = tokens.FirstOrDefault();

            return instruction;
        }

        public override void Execute(IInstructionContext ic)
        {
            String? text;

            // Nothing is printed when the help text could not be loaded.
            if ((text = LoadHelpText(this.Topic)) != null)
            {
                ic.Print(text);
            }
        }

        /// <summary>
        /// Loads help text from a given topic.
        /// </summary>
        /// <param name="topic"></param>
        /// <returns></returns>

        public static String? LoadHelpText(String? topic = null)
        {
            String? text;
            // Help texts are embedded resources of the assembly that contains this class.
            Assembly ourAssembly = typeof(HelpInstruction).Assembly;
            
            // An alias is mapped to its command's first name so every alias shares one help
            // resource.
            topic = TranslateTopic(topic);

            try
            {
                // A null topic gives the resource name "help.txt"; topic "copy" gives
                // "help.copy.txt".
                String name = @"help" + (topic == null ? null : @"." + topic) + ".txt";

                using (StreamReader reader = new StreamReader(ourAssembly.GetResourceStream(name)))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (Exception x)
            {
                // Any failure, such as a missing resource, is logged as a warning with the topic
                // and turned into a null result instead of an exception.
                x = x.PruneToSignificant();
                Log.Warning(@"M4423-01: help topic " + topic.Quote() + @" unavailable.", x);
                text = null;
            }

            return text;
        }

        /// <summary>
        /// Looks the topic up in the command map; if found, it is replaced by the first command
        /// name of the method's declaring type, falling back to the topic itself. Unknown topics
        /// and null pass through unchanged.
        /// </summary>
        private static string? TranslateTopic(string? topic)
        {
            MethodInfo model;

            if (topic != null && Shell.Commands.CommandParser.CommandMap.TryGetValue(topic, out model!))
            {
                topic = Shell.Commands.CommandParser.GetCommandNames(model.DeclaringType).FirstOrDefault() ?? topic;
            }

            return topic;
        }
    }
}
