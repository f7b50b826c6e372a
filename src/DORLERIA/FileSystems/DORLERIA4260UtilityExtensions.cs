/*
 * Extension helpers that move stream content between forms. One recovers a serialized locator from
 * a content source string. Another persists dynamic content to the repository, so that it can be
 * referenced by locator. PersistChangeSetToLocalCache works on a clone of a change-set: it
 * collects the clone's dynamic stream contents, writes each one in turn through
 * WriteDynamicContent, and swaps the locator-based results into the clone's changes.
 */
using DORLERIA.Changes;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using Common;
using Common.Logging;
using Common.Xml;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORLERIA.Content;
using Common.Data;
using DORLERIA.Extensions;
using DORLERIA.Repositories;


namespace DORLERIA.FileSystems
{
    internal static class DORLERIA4260UtilityExtensions
    {
        public static IStreamLocator GetStreamLocator(this IStreamContent content)
        {
            byte[] buf;
            IStreamLocator locator = null;

            // Only a string source starting with "~" is decoded, by Base32-decoding the text after
            // the marker and deserializing the bytes; any other source, including a non-string,
            // yields null.
            switch (content.Source)
            {
                case string source when source.StartsWith("~"):
                    buf = Base32Encoding.GetBytes(source.Substring(1));
                    locator = new LocatorSerializer().Deserialize(buf);
                    break;
                default:
                    break;
            }

            return locator;
        }

        /// <summary>
        /// For the specified change-set, writes dynamic content aspects to the local stream cache
        /// and then replaces them with the ac: scheme equivalents.
        /// </summary>
        public static async Task<ChangeSet> PersistChangeSetToLocalCache(this ChangeSet cset)
        {
            List<ContentTransfer> changes = new List<ContentTransfer>();

            cset =  cset.Clone();

            // The predicate always returns true, because it is used only to visit every change and
            // collect dynamic content; the writes happen after the walk, where they can be
            // awaited.
            cset.Filter(args => 
            {
                if (args.Change.Content is IStreamContent s && s.IsDynamic
                        && args.Change.Content is IDynamicStreamContent ds)
                {
                    changes.Add(new ContentTransfer(args.Change, ds));
                }
                return true;
            });

            // Writes run one at a time, in the order the changes were visited.
            foreach (var transfer in changes)
            {
                IStreamContent ssc = await transfer.DS.WriteDynamicContent();
                transfer.Change.WithContent(ssc);
            }
            return cset;
        }

        private class ContentTransfer
        {
            public ContentTransfer(Change change, IDynamicStreamContent ds)
            {
                Change = change;
                DS = ds;
            }
            public Change Change
            {
                get;
            }

            public IDynamicStreamContent DS
            {
                get;
            }
        }

        /// <summary>
        /// The argument is pinned with a private token for the whole copy and write, and it is
        /// unpinned in the finally block even when either step throws; fs may be null and is passed
        /// through to the resulting content.
        /// </summary>
        public static async Task<IStreamContent> WriteDynamicContent(this IDynamicStreamContent argument, IDynamicContentSource fs = null)
        {
            object pinner = new object();
            IStreamContent result;
            try 
            {             
                argument.Pin(pinner);
                using (Stream from = argument.GetContent())
                {
                    using (DORLERIAStream to = new DORLERIAStream())
                    {
                        await from.CopyToAsync(to);
                        // The content is copied into the new stream first; then that stream's
                        // locator is written through the repository writer, and the locator it
                        // returns backs the result.
                        var locator = await RepositoryManager.Instance.GetWriter(null).WriteAsync(to.Locator);
                        result = new DORLERIA4260Content(fs, locator);
                    }
                }
            }
            finally 
            {
                argument.UnPin(pinner);
            }
            return result;
        }
    }
}
