/*
 * Resolves file-system statistics for the chat server: paths that start with "~" are looked up in
 * the manifest cache, and every other path goes to the base DAV binding.
 */
namespace Applications.Chat
{
    using Communication.Interfaces;
    using System.Linq;

    using Common;
    using DORLERIA;
    using DORLERIA.Changes;
    using DORLERIA.Collections;
    using DORLERIA.Extensions;
    using DORLERIA.Manifest;
    using DORLERIA.Web.DAV;

    class ChatCMB : DAVWebCMB
    {
        public ChatServer Server { get; }

        public ChatCMB(ChatServer server) : base(server.Collections)
        {
            this.Server = server;
        }

        protected override Change GetStats(out ICollectionManagerEntry collection, string[] path)
        {
            Change result;

            if ("~" == path.FirstOrDefault())
            {
                result = null;
                collection = null;
                // Tries the longest prefix first and stops at the first with a manifest entry,
                // which extracts the rest of the path. For ["~","a","b"] it tries the whole path,
                // then ["~","a"]. The bare "~" is never looked up, so it and unmatched paths give
                // null with no collection.
                for (var i = path.Length; 2 <= i; --i)
                {
                    var entry = this.Server.Collections.ManifestCache.GetEntry(path.Take(i)).Result;
                    if (entry != null)
                    {
                        result = entry.Self.ExtractChange(path.Skip(i));
                        break;
                    }
                }
            }
            else
                result = base.GetStats(out collection, path);

            return result;
        }
    }
}
