/*
 * Runs a chat WRITE command by mapping the command's action code to one handler, which returns an
 * ActionResult that may carry a change set. Both steps are deferred: Action builds the handler
 * choice on first read, and Result runs the whole write once, on first await from Execute.
 * ValidateResult copies the identifiers and names from the ActionResult, and writes any change set
 * through the target's projector unless the target is read-only. Handlers that return no change
 * set, such as message send, delete and relayed postings, do their own work, so nothing more is
 * written for them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Common;
using DORLERIA;
using DORLERIA.Web;
using DORLERIA.Web.DAV;
using DORLERIA.Content;
using DORLERIA.Changes;
using DORLERIA.Shell.Model;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Collections;
using DORLERIA.Interfaces;
using Security.Context;
using Applications.Chat.Data;
using Applications.Chat.Converters;
using Applications.Chat.Manifest;
using Applications.Chat.Operations.Abstract;
using DORLERIA.Notifications;

namespace Applications.Chat.Operations.Implementation
{
    internal partial class ChatWriteOperation : Operation
    {
        /// <summary>
        /// Holds the handler chosen from the action code. Lazy&lt;T&gt; in its default mode caches
        /// an exception from ValidateAction, so an unsupported code fails the same way on every
        /// read.
        /// </summary>
        private readonly Lazy<ActionParameters>
                _action;

        /// <summary>
        /// Holds one shared task, so every await of Result sees the same write, and the write runs
        /// at most once per operation.
        /// </summary>
        private readonly 
            Lazy<Task<ChatWriteResult>> _result;

        public override string ActionCode => Command.Action;

        protected ActionParameters   Action => _action.Value;

        protected ChatWriteCommand Command
        { 
            get; 
        }

        public override string CommandName => "WRITE";  

        protected Task<ChatWriteResult> Result => _result.Value;

        /// <summary>
        /// Resolved from Collections on every access rather than stored.
        /// </summary>
        protected IPostingManager PostingManager => Collections.GetService<IPostingManager>();

        public ChatWriteOperation(OperationContext context) : base(context)
        {
            // Casts the command to ChatWriteCommand, so any other command type throws
            // InvalidCastException here.
            Command     = (ChatWriteCommand)context.Command;
            SetLogicalPath(Command.LogicalPath);

            _action     = new Lazy<ActionParameters>(ValidateAction);
            _result     = new Lazy<Task<ChatWriteResult>>(ValidateResult);
        }

        private ActionParameters ValidateAction()
        {
            // A null action code falls back to "write-default", which selects WriteContent.
            string actioncode = ActionCode ?? "write-default";

            ActionParameters action = new ActionParameters();

            switch(actioncode)
            {
                case "chat-item":
                    action.ChangeSetFactory = WritePosting; 
                    break;
                case "contact-add":
                    action.ChangeSetFactory = WriteContact; 
                    break;
                case "directory-create":
                    action.ChangeSetFactory = WriteDirectory;
                    break;
                case "write-default": 
                    action.ChangeSetFactory = WriteContent;   
                    break;
                case "message-send": 
                    action.ChangeSetFactory = MessageSend; 
                    break;
                case "message-update": 
                    action.ChangeSetFactory = MessageUpdate; 
                    break;
                case "delete": 
                    action.ChangeSetFactory = Delete; 
                    break;

                // An unknown code, such as "foo", throws here. This happens on the first read of
                // Action inside ValidateResult, not in the constructor.
                default: throw new ArgumentException($"E4350-16: CHAT method {CommandName} action {actioncode.Quote()} was not supported.");
            }
            return action;
        }
       
        private async Task<ChatWriteResult> ValidateResult()
        {
            ChatWriteResult result = new ChatWriteResult();

            ActionParameters parameters = Action;

            // Runs the chosen handler. Any exception it throws leaves through Result into Execute.
            ActionResult actionresult = await parameters.ChangeSetFactory();

            Check(actionresult != null, "E4603-17: action-result expected.");

            // Destination is set from the operation path even when the handler produces nothing to
            // write.
            result.Destination              = Path.ToRootedPath();
            result.PublicationIdentifier    = actionresult.PublicationIdentifier;
            result.NameGenerated            = actionresult.NameGenerated;
            result.NameInserted             = actionresult.NameInserted;

            ChangeSet cset = actionresult.ChangeSet;

            // A null change set means the handler has already done its work or has nothing for the
            // projector to write.
            if(cset != null)
            {     
                // The read-only check applies only when there is a change set, so delete and
                // message send are not stopped here.
                if (Info.IsReadOnly)
                {
                    throw new ApplicationException($"E4956-02: destination is not writable.");
                }
              
                // Write returns a change set that replaces cset, so the trace below shows what was
                // actually written.
                cset = Info.Projector.IO.Write(cset);

                Trace(Verbose, $"M4349-06: CHAT item {CommandName} {Path.ToRootedPath().Quote()}:",
                      Command.ToDebugString(),
                      cset.ToDebugString(),
                      cset.ToXml());
            }

            return result;
        }
        
        public override async Task Execute()
        {  
            Exception error = null;

            try
            {
                AddResult(await Result);
            }
            catch(Exception x)
            {
                // Assigning inside the throw keeps the exception for the finally block while
                // rethrowing it with its stack trace.
                throw (error = x).PreserveStackTrace();
            }
            finally
            {
                // Runs on success too, with error still null, so ShouldTrace decides for both
                // outcomes.
                if(ShouldTrace(error))
                {
                   TraceResult(Command, error, "M4403-61", null, LogSeverity.debug); 
                }
            }
        }

        /// <summary>
        /// Returns its argument unchanged so a caller can check and use the object in one
        /// expression, as WritePosting does.
        /// </summary>
        protected IAONDAVObject CheckWritable(IAONDAVObject argument)
        {
            if(argument.IsReadOnly)
            {
                throw new ApplicationException($"E4439-12: destination {argument.Path.ToRootedPath().Quote()} is not writable.");
            }
            return argument;
        }

        /// <summary>
        /// Parses the argument as a path, loads its manifest entry and presentation model, then
        /// roots the contact's elements under the target's relative path. The user name from the
        /// loaded security context is reported as NameInserted.
        /// </summary>
        private async Task<ActionResult> WriteContact()
        {
            PathElements path = PathBuilder.Parse(Command.Argument);

            IManifestEntry mentry = await ManifestCache.GetEntry(path);

            PresentationModel pmodel = PresentationFactory.GetModel(mentry);

            (ChangeSet cset, ISecurityContext security) = await ContactLoad(pmodel);

            // Writing to workspace  

            cset = cset.PrependPath(Info.RelativePath);

            return new ActionResult(cset)       
            {
                NameInserted    = security.UserName,
            };
        }
        /// <summary>
        /// The last element of the target's relative path becomes the file name and the command
        /// content its UTF-8 body. For example, ["a","b","note.txt"] writes note.txt under a/b.
        /// </summary>
        private Task<ActionResult> WriteContent()
        {
            // An empty path is rejected because Last() has no element to take.
            if(Info.RelativePath == null || Info.RelativePath.Length == 0)
            {
                throw new ArgumentException("E4605-07: non-empty path expected.");
            }

            string[] relpath = Info.RelativePath;

           (string name, string content) = (relpath.Last(), Command.Content);
         
           Change change = CreateAdHocFile(name, content);

           ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(change);
    
           // A one-element path such as ["note.txt"] needs no prefix, so Take is skipped.
           if(1 < relpath.Length)
           {
                cset = cset.PrependPath(relpath.Take(relpath.Length - 1));
           }
           return Task.FromResult(new ActionResult(cset));
        }

        /// <summary>
        /// Creates a directory named by the command argument, placed under the target's relative
        /// path.
        /// </summary>
        private Task<ActionResult> WriteDirectory()
        {
            string path = Command.Argument;

            Change dchange  = ChangeSetFactory.Directory(path);   

            dchange     = dchange.PrependPath(Info.RelativePath);

            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(dchange);

            return Task.FromResult(new ActionResult(cset));
        }

        private async Task<ActionResult> MessageSend()
        {
            AccessControlCollection acc;

            // Without an access-control collection there are no recipients, so the send is refused
            // before anything is written.
            if((acc = Command.AccessControl) == null) 
            {
                throw new ArgumentException("E4605-08: message recipients required.");  
            };

            PublishInstruction  publish = new PublishInstruction();

            publish.Kind            = ManifestKind.Message;
            publish.MessageIntent   = Command.MessageIntent;
            // The access-control entries become the sharing group of the message participants.
            publish.Participants.WithGroup(ConvertToSharingGroup(acc));
            publish.DisplayName     = Command.DisplayName;
            publish.References      = Command.References;

            // Creates the message directory when the target does not yet exist, so the files
            // written below have a place to go.
            if(!Info.IsExisting)
            {
                Info.Projector.CreateDirectory(Info.RelativePath.ToPath());
            }

            if(Info.Projector == null)
            {
                throw new InvalidOperationException($"E4974-01: message path {Info.Path.ToRootedPath().Quote()} projector unavailable.");
            }
            
            // The body is stored as body.html in the message directory and named as the
            // publication's main content.
            if(Command.Content != null)
            {
                //  Time to store the body.html
                var csbody  = CreateAdHocChangeSet(Info.RelativePath, "body.html", Command.Content);

                Info.Projector.IO.Write(csbody);

                publish.MainContentURI  = "body.html";
            }

            
            IEnumerable<object> attachments;

            if((attachments = Command.Attachments) != null)
            {
                // Each attachment is either inline content, written as a new file, or a finished
                // upload, whose workspace file is copied by its stats. Either way it is listed as
                // an include file, and any other object type throws.
                foreach(object one in attachments)
                {
                    if(one is MessageAttachment a)
                    {
                        ChangeSet csa   = CreateAdHocChangeSet(Info.RelativePath, a.FileName, a.Content);

                        Info.Projector.IO.Write(csa);

                        publish.WithIncludeFile(a.FileName);
                    }
                    else if(one is FileUploadResult f)
                    {
                        (ChangeSet csa, string filename) = GetIncludeChangeSet(Info.RelativePath, f.WorkspaceURI);

                        Trace(true, $"M4626-14: attachment {filename.Quote()} from file upload:",
                              csa.ToDebugString());

                        csa = Info.Projector.IO.Write(csa);
                        
                        publish.WithIncludeFile(filename);
                    }
                    else throw new NotSupportedException($"E4626-12: attachment [{one}] was not supported.");
                }
            }

            // Publication works from the operation path, where the body and attachments were just
            // written.
            publish.WorkingDirectory    = new PathSpecModel(Path, false);

            // Publishes with this operation as context. PublicationIdentifier is read only after
            // this await.
            await publish.ExecuteAsync(this);

            ActionResult result = new ActionResult();  

            result.PublicationIdentifier    = publish.PublicationIdentifier;           

            // The notification starts on a separate task that is not awaited, so the result
            // returns without waiting for it.
            Task.Factory.StartNew(async() => await NotificationDispatcher.Raise("chat:notification:MessagePublished", result.PublicationIdentifier));

            return result;
        }

        /// <summary>
        /// Deletes the operation path with RecallIf set and returns an empty result, so
        /// ValidateResult writes nothing.
        /// </summary>
        private async Task<ActionResult> Delete()
        {
            DeleteInstruction delete    = new DeleteInstruction();

            delete.RecallIf             = true;
            delete.Path                 = PathSpecModel.FromPath(Path);
            
            await delete.ExecuteAsync(this);
            
            return new ActionResult();
        }

        /// <summary>
        /// Builds the posting from the command's content, attachments and permissions. It then
        /// either returns it for a direct write or hands it to the posting manager.
        /// </summary>
        private async Task<ActionResult> WritePosting()
        {
            ChatItemGenerator generator = new ChatItemGenerator(Collections).WithContent(Command.Content).WithAttachments(Command.Attachments).WithPermissions(Command.PostingPermissions);

            ICollectionManagerEntry sentry = Collections.OpenCollection(Path, true)
                ?? throw new FileNotFoundException("E4560-11: collection-entry required.");

            // relpath is the part of Path below the collection. With Path
            // ["chats","room","thread"] and presentation path ["chats","room"], relpath is
            // ["thread"].
            string[] relpath = Path.Skip(sentry.PresentationPath.Length).ToArray();

            IManifestEntry cmentry = await ManifestCache.GetEntry(sentry.PresentationPath);

            IPublicationManifest smanifest = cmentry.Manifest;

            // A collection without a manifest is given kind 0, which never equals
            // ChatConversation, so its postings go through the posting manager.
            ManifestKind skind  = smanifest?.Template ?? 0;

            IPublicationManifest manifest; IManifestEntry mentry;

            // A nested target uses the manifest of this operation's own entry. At the collection
            // root, the collection's manifest serves both roles.
            if(relpath.Length != 0)
            {
                mentry      = await this.Manifest;

                manifest    = mentry.Manifest;
            }
            else 
            {
                mentry      = cmentry; manifest = smanifest;
            }

            // A direct write happens only at the root of a ChatConversation collection, where
            // relpath is empty and usepostman is false. Every other case is relayed through
            // PostingPublish.
            bool usepostman = (skind != ManifestKind.ChatConversation) || relpath.Length != 0;

            // The generator includes an item name only for the direct write, which reports it as
            // NameGenerated.
            generator.IncludeItemName = usepostman == false;

            ChangeSet cset = generator.ChangeSet;

            if(usepostman)
            {
                await PostingPublish(manifest, smanifest, cset);

                return new ActionResult();
            }

            // Refuses a read-only target before prefixing its relative path to the posting.
            IAONDAVObject davo = CheckWritable(Info);

            cset = cset.PrependPath(davo.RelativePath);

            ActionResult result      = new ActionResult(cset);

            result.NameGenerated     = generator.ItemName;

            return result;
        }
        
        /// <summary>
        /// The target manifest's publication identifier is the item the posting comments on, so it
        /// must be present. The collection manifest supplies the context identifier and the
        /// repositories, and may be null.
        /// </summary>
        private async Task PostingPublish(IPublicationManifest manifest, IPublicationManifest smanifest, ChangeSet cset)
        {
            Check(manifest != null);

            string commentonuri = manifest.PublicationIdentifier;

            if(string.IsNullOrEmpty(commentonuri))
            {
                throw new ArgumentException("E4972-04: comment-on URI required.");
            }

            PostingParameters pp    = new PostingParameters(); 

            pp.DisplayName          = Command.DisplayName;

            pp.ContextPublicationIdentifier  = smanifest?.PublicationIdentifier;

            PostingResult presult = await PostingManager.SendPosting(manifest, cset,
                                                                     Security, pp, 
                                                                     smanifest?.Repositories);
        }

        private async Task<(ChangeSet, ISecurityContext)> ContactLoad(PresentationModel model)
        {
            // Loads the security context from the certificate for the model's cache entry. It
            // copies the model's own elements into a new change set, rooted at the path parsed
            // from that context's user name.
            Trace(Verbose, "M4496-22: CHAT contact LOAD original:", model.Self.ToDebugString(0));

            ISecurityContext security = await DORLERIACertificateLoader.LoadCertificate(Collections, model.CacheEntry, null);

            ChangeSet result = ChangeSetFactory.CreateChangeSet().WithElements(model.Self.Elements).PrependPath(PathBuilder.Parse(security.UserName));

            Trace(Verbose, "M4497-05: CHAT contact to inventory:", result.ToDebugString());

            return (result, security);
        }

        private static Change CreateAdHocFile(string name, string textcontent)
        {
            // Encodes the text as UTF-8 into an in-memory stream and wraps it as file content, so
            // a null string cannot become a file.
            IStreamContent content = new AdHocStreamContent(new MemoryStream(textcontent.ToUTF8()), true);

            return ChangeSetFactory.File(name, content);
        }

        private static ChangeSet CreateAdHocChangeSet(string[] rpath, string filename, string content)
        {
            // Builds a change set with one ad hoc file, placed under rpath.
            return ChangeSetFactory.CreateChangeSet().WithElement(CreateAdHocFile(filename, content)).PrependPath(rpath);
        }

        private (ChangeSet, string) GetIncludeChangeSet(string[] rpath, string wsuri)
        {
            // The stats of the uploaded workspace file serve as the change itself. A source that
            // is not user-visible is reported as not found.
            Change stats = Collections.GetStats(wsuri);

            if(!stats.IsUserVisible())
            {
                throw new FileNotFoundException($"E4626-13: include source {wsuri.Quote()} was not found.");
            }

            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(stats).PrependPath(rpath);

            return (cset, stats.Name);
        }

        /// <summary>
        /// ChangeSet can only be set through the constructor. Handlers that have already written
        /// their data use the parameterless constructor and leave it null.
        /// </summary>
        protected class ActionResult
        {
            public string PublicationIdentifier { get; set; }

            public ChangeSet ChangeSet { get; }

            public string NameGenerated { get; set; }

            public string NameInserted { get; set; }

            public ActionResult(ChangeSet cset)
            {
                ChangeSet = cset;
            }

            public ActionResult()
            {
            }
        }

        protected class ActionParameters
        {
            /// <summary>
            /// The handler chosen by ValidateAction and invoked once by ValidateResult.
            /// </summary>
            public Func<Task<ActionResult>> ChangeSetFactory;
        }
    }
}
