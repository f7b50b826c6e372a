/*
 * Handles POST requests for the chat server and picks the work by the request's media type: JSON
 * bodies are read as commands and answered with a serialized result, and multipart form bodies are
 * stored as uploaded files. A JSON command is raised as a notification, run as an operation built
 * by the operation factory, or, for a read command asking for HTML, answered with a file's content
 * or a generated control container. Operation and read errors become responses, while other errors
 * are logged and rethrown by BeginExecute.
 */
namespace Applications.Chat
{
    using QUASADEX.Commands;
    using Communication.Server.DAV.Abstract;
    using System;
    using System.Diagnostics;
    using System.IO;

    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml;

    using Applications.Chat.Data.Abstract;
    using Applications.Chat.Data;

    using ChatOperations = Applications.Chat.Operations;
    using Applications.Chat.Serialization;
    using Applications.Chat.Converters;
    using Applications.Chat.Diagnostics;
    using DORLERIA;
    using DORLERIA.Content;
    using global::Serialization.MIME.Headers;
    using global::Serialization.MIME;
    using Common;
    using Communication.Interfaces;
    using DORLERIA.Streams.Caching;
    using DORLERIA.Manifest;
    using Applications.Chat.Manifest;
    using DORLERIA.Collections;
    using DORLERIA.Changes;
    using DORLERIA.Extensions;
    using DORLERIA.Notifications;

    class CHAT_POST : DAVActionAsync
    {
        /// <summary>
        /// One serializer is shared by every request of this type and is created on first use;
        /// FileUpload and ReadCollectionContent still build their own instances.
        /// </summary>
        private static readonly Lazy<ChatApiSerializer> _serializer =
            new Lazy<ChatApiSerializer>(() => new ChatApiSerializer());

        /// <summary>
        /// The media type is worked out once per request, on first access, by ValidateContentType.
        /// </summary>
        private readonly Lazy<String> _contenttype;

        protected String ContentType { get => this._contenttype.Value; }

        protected ChatApiSerializer Serializer { get => _serializer.Value; }

        protected ChatServer Server { get => (ChatServer)this.HC.Server; }

        public CHAT_POST(Communication.Server.DAV.DAVContext davc) : base(davc)
        {
            this._contenttype = new Lazy<string>(this.ValidateContentType);
        }

        /// <summary>
        /// Verbose follows the operation trace flag and ShowIO follows the content trace flag, so
        /// each is only another name for one of the two flags.
        /// </summary>
        protected bool Verbose => ShowOperation;

        protected bool ShowOperation => ClassTrace.IsTraceEnabled(typeof(ChatOperationTraceFlag));

        protected bool ShowContent => ClassTrace.IsTraceEnabled(typeof(ChatPostContentTraceFlag));

        protected bool ShowIO => ShowContent;

        private string ValidateContentType()
        {
            // Keeps only the part before the first semicolon, trimmed and lower-cased, so
            // "Multipart/Form-Data; boundary=x" becomes "multipart/form-data" and matches the
            // comparisons in BeginExecute.
            var result = this.Request.ContentType.Split(';').Select(e => e.Trim().ToLower()).FirstOrDefault();
            return result;
        }

        public async override Task<int> BeginExecute()
        {
            try
            {
                this.Check(this.Server != null, "E4341-12: chat server required.");

                // Only these two exact media types are served. Anything else, such as "text/json",
                // ends in NotSupportedException, which the catch logs as a warning before
                // rethrowing.
                if (this.ContentType == "application/json")
                {
                    await this.TransactCommand();
                }
                else if (this.ContentType == "multipart/form-data")
                {
                    await this.FileUpload();
                }
                else
                    throw new NotSupportedException("E4388-04: request content-type " + this.ContentType.Quote() + " was not supported.");
            }
            catch (Exception ex) { this.Warning(true, "W4343-23: CHAT method POST error [" + ex.GetType().Name + "]:", ex); throw ex.PreserveStackTrace(); }

            return 0;
        }

        private async Task TransactCommand()
        {
            object command;
            try
            {
                // The command is read from the request body, and its runtime type decides the
                // route below.
                command = this.Serializer.Deserialize(this.Request.InputStream);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                // A command that does not read (a value of the wrong kind) is answered as other bad
                // input is: a terminated result with the error.
                var error = new CommandResult { Status = CommandStatusCode.terminated, HasErrors = true };
                // Only JSON read errors are caught here. The error reply has the same shape as a
                // failed operation in TransactOperation, so clients handle both alike.
                error.Items.Add(QUASADEX.Converter.ErrorInfoBasicConverter.GetErrorInfo(
                    new InvalidDataException("E4341-13: CHAT command was not read: " + ex.Message, ex)));
                this.Response.ContentType = "application/json";
                this.Serializer.Serialize(error, this.Response.OutputStream, false);
                return;
            }
            // Only a ChatReadCommand carries a format; every other command gets null and so takes
            // the JSON route.
            var format = (command as ChatReadCommand)?.Format;

            this.Trace(false, "M4341-11: CHAT command [" + command?.ToString() + "] format " + format + ":", ObjectDebugFormatter.ToDebugString(command));

            // The format is matched case-sensitively, so "json" is not "JSON". A format other than
            // null, "JSON" or "HTML" leaves the switch without writing a response body.
            switch (format)
            {
                case null:
                case "JSON":
                    {
                        if (this.ShowContent)
                        {
                            this.Trace(this.ShowContent, "M4341-11: CHAT method POST ====> input [" + command.GetType().Name + "]:", ObjectDebugFormatter.ToDebugString(command));
                        }

                        object result;
                        // Notifications bypass the operation factory and are only raised; the
                        // reply is an empty NotificationStatus.
                        if (command is NotificationIndication notification)
                        {
                            result = await this.DispatchNotification(notification);
                        }
                        else
                            result = await this.TransactOperation(command);

                        if (this.ShowContent)
                        {
                            this.Trace(this.ShowContent, "M4341-11: CHAT method POST <==== output [" + command.GetType().Name + "]:", ObjectDebugFormatter.ToDebugString(command), ObjectDebugFormatter.ToDebugString(result));
                        }

                        this.Response.ContentType = "application/json";
                        this.Serializer.Serialize(result, this.Response.OutputStream, false);
                        break;
                    }
                case "HTML":
                    {
                        await this.ReadHtml(command);
                        break;
                    }
            }
        }

        /// <summary>
        /// Raises the notification synchronously through the dispatcher and wraps a new default
        /// status in a completed task. Nothing from the raise goes into the status, and an
        /// exception from Raise reaches the caller.
        /// </summary>
        private Task<NotificationStatus> DispatchNotification(NotificationIndication notification)
        {
            var result = new NotificationStatus();

            NotificationDispatcher.Raise(notification.Kind, notification.Instance, notification.Content);

            return Task.FromResult(result);
        }

        private async Task<object> TransactOperation(object command)
        {
            // The factory picks the operation for the command. An exception thrown here is outside
            // the try below and so propagates to BeginExecute.
            var operation = ChatOperations.OperationFactory.Create(this.Server, command);

            var context = operation.Context;
            // The result object is taken from the context before running. On failure, the same
            // object, possibly already partly filled by the operation, is marked terminated and
            // receives the error info.
            var result = context.Result;
            try
            {
                await operation.Execute();

                this.Trace(this.ShowIO, "M4383-02: CHAT transact [" + operation.ToDebugString() + "] successful:", ObjectDebugFormatter.ToDebugString(context.Command), ObjectDebugFormatter.ToDebugString(context.Result));
            }
            catch (Exception ex)
            {
                ex = ex.PruneToSignificant();

                // Failures are not rethrown: the caller serializes this result as a normal reply
                // with status terminated, HasErrors set and one added error item.
                result.Status = CommandStatusCode.terminated;
                result.Items.Add(QUASADEX.Converter.ErrorInfoBasicConverter.GetErrorInfo(ex));
                result.HasErrors = true;

                this.Warning(true, "W4347-04: CHAT transact [" + operation?.ToString() + "] error [" + ex.GetType().Name + "]:",
                    ObjectDebugFormatter.ToDebugString(context.Command), ObjectDebugFormatter.ToDebugString(context.Result),
                    ex);
            }

            return result;
        }

        private async Task FileUpload()
        {
            var header = new ContentTypeHeader(this.Request.ContentType);
            // The X-UploadMode header decides how uploaded files are embedded, and a missing or
            // blank header means "auto". For example, " attach " becomes "attach".
            var embeddingmode = this.Request.Headers["X-UploadMode"];
            embeddingmode = string.IsNullOrWhiteSpace(embeddingmode) ? null : embeddingmode.Trim();
            embeddingmode = embeddingmode ?? "auto";

            // All file parts are collected into one change set and written together after the
            // whole form has been read.
            var cset = ChangeSetFactory.CreateChangeSet();
            using (var readstream = new FormDataReadStream(this.Request.InputStream, header))
            {
                while (readstream.MoveNext())
                {
                    // When a part carries several Content-Disposition headers, the last one is
                    // used. A part without a file name is treated as a plain form field.
                    var disposition = readstream.Headers.OfType<ContentDispositionHeader>().LastOrDefault();
                    if (disposition != null && disposition.FileName != null)
                    {
                        // Each file part is copied in full into a cache stream, since the write
                        // happens only after the loop has moved past the part.
                        var cs = CacheStreamManager.Instance.Allocate();
                        await readstream.CopyToAsync(cs);

                        // GetUploadFileName drops any client directory part. An empty, "." or ".."
                        // name throws and aborts the whole upload before anything is written.
                        var change = ChangeSetFactory.File(GetUploadFileName(disposition.FileName), new AdHocStreamContent(cs, true));
                        cset.AddElement(change);
                    }
                    else
                    {
                        // A part that is no file (a plain form field) is read past, so the next
                        // part can be reached.
                        await readstream.CopyToAsync(Stream.Null);
                    }
                }
            }

            // The target collection comes from the request path, and a POST with an empty path
            // writes to "@/uploads".
            var path = PathBuilder.Parse(this.Request.Path).ToArray();
            if (path.Length == 0)
                path = new[] { "@", "uploads" };

            this.Trace(this.Verbose, "M4550-11: using upload path " + path.ToRootedPath().Quote() + ".");

            var rc = new FileUploadResultCollection();
            // Reply entries are built from the unprefixed request path, so each WorkspaceURI is
            // the request path segments plus the file name, such as ["@", "uploads"] plus "a.png".
            rc.Files = cset.Elements.Select(e => ConvertToFileUploadResult(path, e, embeddingmode)).ToList();

            // A null collection entry ends the upload with FileNotFoundException, after the parts
            // were already buffered.
            var entry = this.Server.Collections.OpenCollection(path, true);
            if (entry == null)
                throw new FileNotFoundException("E4560-11: collection-entry required.");
            // These are the segments of the request path below the collection's own presentation
            // path: for ["@", "uploads", "x"] and a two-segment presentation path, this leaves
            // ["x"].
            var relativepath = path.Skip(entry.PresentationPath.Length);

            cset = cset.PrependPath(relativepath); //// must be prefixed for correct atomic posting ...
            // The write returns the resulting change set, which replaces cset so the trace below
            // shows what was written.
            cset = entry.FS.IO.Write(cset);

            // The reply is reported as completed, with one item: the list of uploaded files.
            var result = new CommandResult();
            result.Status = CommandStatusCode.completed;
            result.Items.Add(rc);

            this.Response.ContentType = "application/json";
            new ChatApiSerializer().Serialize(result, this.Response.OutputStream, false);

            this.Trace(this.ShowOperation, "M4388-06: CHAT transact FILE upload " + this.Request.Path.Quote() + ":",
                ObjectDebugFormatter.ToDebugString(new { EmbeddingMode = embeddingmode }), ObjectDebugFormatter.ToDebugString(result), cset.ToDebugString());
        }

        private async Task ReadHtml(object command)
        {
            string[] path = null;
            Exception error = null;

            try
            {
                // Only read commands can produce HTML; any other command lands in the catch with
                // NotSupportedException.
                if (command is ChatReadCommand read)
                {
                    path = PathBuilder.Parse(read.LogicalPath ?? "").ToArray();
                    var davo = this.FS2.GetSingle(path);
                    // The manifest entry is looked up by the resolved object's path and turned
                    // into the presentation model that ReadCollectionContent uses to find the main
                    // content and template.
                    var mentry = await this.Server.Collections.ManifestCache.GetEntry(davo.Path);
                    var pmodel = PresentationFactory.GetModel(mentry);

                    this.Trace(false, "M4343-04: CHAT content READ " + path.ToRootedPath().Quote() + " ...");

                    if (davo == null || !davo.IsExisting)
                        throw new FileNotFoundException("E4343-22: file not found.");

                    if (davo.IsCollection)
                    {
                        await this.ReadCollectionContent(pmodel, davo);
                    }
                    else if (davo.IsFile)
                    {
                        await this.ReadFileContent(pmodel, davo);
                    }
                    else
                        throw new FileNotFoundException("E4343-22: object is not a file.");
                }
                else
                    throw new NotSupportedException("E4343-21: CHAT command [" + command?.ToString() + "] was not supported.");
            }
            catch (Exception ex)
            {
                error = ex.PruneToSignificant();
                this.Warning(true, "W4344-02: CHAT content READ error [" + error.GetType().Name + "]:", ObjectDebugFormatter.ToDebugString(command), error);
                
                // Every read failure, including not-found, is answered with status 403 and a body
                // formatted by the server's response formatter.
                this.Response.StatusCode = 403;

                this.Server.ResponseFormatter.ResultToHttpResponse(this.Response.OutputStream, this.Response.Status, error);
            }
            finally
            {
                // A failure is logged as a warning even when operation tracing is off; a success
                // is logged only when it is on.
                if (this.ShowOperation || error != null)
                {
                    Log.Create(error == null ? LogSeverity.information : LogSeverity.warning)
                        .WithHeader("M4821-06: CHAT content READ " + path.ToRootedPath().Quote() + ".")
                        .WithExceptionData(error)
                        .Submit();
                }
            }
        }

        private async Task ReadFileContent(PresentationModel entry, IDAVObject davo)
        {
            this.Response.ContentType = davo.ContentType;
            await this.FS2.ReadContent(davo, this.Response.OutputStream);
        }

        private async Task ReadCollectionContent(PresentationModel entry, IDAVObject davo)
        {
            IDAVObject effective = null;
            // These are the fallback body file names, tried in this order when the presentation
            // names no main content.
            var namestotest = new string[] { "body.html", "body.txt" };
            var rdd = // Responsibility form converting Manifest data into presentation format ...
                RenderingTemplateSelector.SelectCollectionTemplate(entry);
            this.Trace(false, "M4350-01: @ReadCollectionContent:", ObjectDebugFormatter.ToDebugString(rdd));

            try
            {
                // A main content URI from the presentation becomes the effective object whenever
                // GetSingle returns one. Only the fallback names are checked with IsExisting.
                var uri = entry.Presentation?.MainContentURI;
                if (uri != null)
                {
                    effective = this.FS2.GetSingle(davo.Path.Concat(new[] { uri }));
                }
                else
                    foreach (var ntt in namestotest)
                    {
                        var body = this.FS2.GetSingle(davo.Path.Concat(new[] { ntt }));
                        if (body != null && body.IsExisting)
                        {
                            effective = body;
                            break;
                        }
                    }
            }

            catch (Exception ex)
            {
                // Lookup errors are only logged. Effective is then still null, so the control
                // container below is written instead.
                this.Warning(true, "W4346-01: conversion-item content reading error [" + ex.GetType().Name + "]:", ex);
            }

            if (effective == null && entry.CacheEntry.Manifest is IPublicationManifest manifest)
            {
                this.Warning(true, "M4973-05: TODO: try extract posting content from manifest?");
            }
            // The responsibility for the UI container type of element to dynamically create must be determined here,
            // There may be several variants, depending on received DavObject type and the requested warpper content
            // format(s).
            // Sending un-typed output may be reasonable only as a last, desperate resort...
            // In addition to required element rendering hints, also basic metainformation must be passed on to the UI
            // control for completenes and potential future needs.
            // Further, any control re-initialization parameters must also be passed along in a generic but open-ended
            // form.
            if (effective != null)
            {
                await this.ReadFileContent(entry, effective);
            }
            else
            {
                var mt = "text/html";

                this.Response.ContentType = mt;

                // Generate the entry-specific application control container element for the dynamic
                // actual JS rendering control that we will defer to the client to load and position ...
                using (var writer = XmlWriter.Create(this.Response.OutputStream))
                {
                    writer.WriteStartElement("div", "http://www.w3.org/1999/xhtml");
                    writer.WriteAttributeString("class", "control");
                    // The control type is the selected rendering template's name plus "Control",
                    // so a template X gives "XControl".
                    writer.WriteAttributeString("controltype", rdd.RenderingTemplate.ToString() + "Control");
                    // serialize the relevant (json) data into a text/html wrapper container with
                    // an exact mimic in attributes ...
                    var rp = new ChatRenderingParameters();
                    // The control data is the JSON of the rendering parameters, holding the
                    // entry's rooted path. It is placed in an attribute, so the XML writer escapes
                    // it.
                    rp.URI = entry.Path.ToRootedPath();
                    writer.WriteAttributeString("controldata",
                        new ChatApiSerializer().Serialize(rp));
                } // closing <div />
            } // if no actual content file
        }

        private static string GetUploadFileName(string name)
        {
            if (name == null)
                return null;

            // Keeps what follows the last '/' or '\'. With neither present, LastIndexOfAny gives
            // -1 and the whole name is kept. For example, "C:\docs\a.txt" gives "a.txt", and
            // "dir/" gives an empty name.
            var result = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            // Names that are empty or that point at the current or parent directory are rejected.
            if (result.Length == 0 || result == "." || result == "..")
                throw new InvalidDataException("E4550-12: upload file name " + name.Quote() + " was not supported.");

            return result;
        }

        private FileUploadResult ConvertToFileUploadResult(string[] path, Change change, string embeddingmode)
        {
            var result = new FileUploadResult();
            result.WorkspaceURI = path.Concat(new[] { change.Name }).ToRootedPath();
            // Only "attach" leaves EmbeddingTemplate unset; "auto" and any unrecognised mode get a
            // template chosen from the file name.
            switch (embeddingmode) 
            {
                case "attach": break;
                case "auto":
                default:
                    result.EmbeddingTemplate =
                        ContentTypeSelector.GetEmbeddingTemplateFromFileName(change.Name);
                    break;
            }
            result.DisplayName = change.Name;
            result.IconRID =
                ContentTypeSelector.GetIconResource(change.Kind, change.Name);
            return result;
        }

    }
}
