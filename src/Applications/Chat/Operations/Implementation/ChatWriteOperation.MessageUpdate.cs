using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using Applications.Chat.Data;

namespace Applications.Chat.Operations.Implementation
{
    internal partial class ChatWriteOperation
    {
        /// <summary>
        /// Stores a message's body and attachments in its directory without sending it (a draft
        /// being edited, e.g. at "chat:message-drafts"); message-send publishes it. The directory is
        /// created when missing; the returned change set writes the body.html and the attachments
        /// into it.
        /// </summary>
        private Task<ActionResult> MessageUpdate()
        {
            if(Info.Projector == null)
            {
                throw new InvalidOperationException($"E4974-02: message path {Info.Path.ToRootedPath().Quote()} projector unavailable.");
            }

            if(!Info.IsExisting)
            {
                Info.Projector.CreateDirectory(Info.RelativePath.ToPath());
            }

            ChangeSet cset = ChangeSetFactory.CreateChangeSet();

            if(Command.Content != null)
            {
                cset.AddElement(CreateAdHocFile("body.html", Command.Content));
            }

            IEnumerable<object> attachments;

            if((attachments = Command.Attachments) != null)
            {
                foreach(object one in attachments)
                {
                    // As in message-send: inline content is written as given, an upload is copied
                    // from its workspace location under its own name.
                    if(one is MessageAttachment a)
                    {
                        cset.AddElement(CreateAdHocFile(a.FileName, a.Content));
                    }
                    else if(one is FileUploadResult f)
                    {
                        (ChangeSet csa, string _) = GetIncludeChangeSet(new string[0], f.WorkspaceURI);

                        foreach(Change element in csa.Elements)
                        {
                            cset.AddElement(element);
                        }
                    }
                    else throw new NotSupportedException($"E4626-15: attachment [{one}] was not supported.");
                }
            }

            cset = cset.PrependPath(Info.RelativePath);

            return Task.FromResult(new ActionResult(cset));
        }
    }
}
