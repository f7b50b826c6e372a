/*
 * Builds a dashboard bucket for one dashboard item by looking up the manifest cache entry behind
 * the item's workspace URI. The manifest template picks the bucket subtype, and the item's
 * timestamps and URI are copied on. Manifest text fields are copied when a publication manifest is
 * present. Posting and message buckets additionally get a summary read from the entry's content.
 * The Trace and Warning helpers tag each log line with the class name.
 */
using DORLERIA;
using DORLERIA.Dashboard;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Data.Dashboard;
using Common;
using Presentation.PHTML;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Applications.Chat.Services
{
    /// <summary>
    /// Generates an instance of a <see cref="DashboardBucket"/> from a <see cref="DashboardItemStatus"/> object.
    /// </summary>
    internal static class DashboardBucketFactory
    {
        /// <summary>
        /// Logs only when condition is true; the other two helpers always log, at warning and debug
        /// severity.
        /// </summary>
        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(DashboardBucketFactory), message).WithData(data).Submit();
        }

        private static void Warning(string message)
        {
            DashboardBucketFactory.Trace(true, LogSeverity.warning, message);
        }

        private static void Trace(string message)
        {
            DashboardBucketFactory.Trace(true, LogSeverity.debug, message);
        }

        public static async Task<DashboardBucket> CreateBucket(this ICollectionManager collections, DashboardItemStatus dashitem)
        {
            IPublicationManifest manifest = null; string url = dashitem.WorkspaceURI;
            // The parsed segments serve both as the cache lookup key and as the source of
            // FileName.
            var segments = PathBuilder.Parse(url);
            var mentry = await collections.ManifestCache.GetEntry(segments);
            DashboardBucket result;

            // Entries whose manifest is not a publication manifest fall through to the generic
            // bucket and get no manifest fields.
            if (mentry.Manifest is IPublicationManifest pubman)
            {
                manifest = pubman;

                switch (manifest.Template)
                {
                    case ManifestKind.ChatConversation:
                    case ManifestKind.SharedFolder:
                    case ManifestKind.PublicationFrame: // object store
                        result = new CollectionBucket();
                        break;
                    case ManifestKind.UserManifest:
                        result = new ContactBucket();
                        break;
                    case ManifestKind.Posting:
                        result = new PostingBucket();
                        break;
                    case ManifestKind.Message:
                        result = new MessageBucket();
                        break;
                    default:
                        // Unlisted templates still produce a bucket, with a warning naming the
                        // template.
                        DashboardBucketFactory.Warning("W5109-08: using default bucket for " + manifest.Template + ".");
                        result = new SomeDashboardBucket();
                        break;
                }
            }
            else
            {
                result = new SomeDashboardBucket(); 
            }

            result.URI = dashitem.WorkspaceURI;
            result.LastAccess = dashitem.LastAccess;
            result.FirstSeen = dashitem.FirstSeen;
            // The last path segment, or null when the URI parses to no segments.
            result.FileName = segments.LastOrDefault();

            if (manifest != null)
            {
                // Kind and ManifestKind both receive the same manifest kind text.
                result.Kind = manifest.ManifestKindText;
                result.DisplayName = manifest.DisplayName;
                result.Description = manifest.Description;
                result.LogoURI = manifest.GetPropertyText("LogoURI");
                result.MainContentURI = manifest.MainContentURI;
                result.ManifestKind = manifest.ManifestKindText;
                result.Author = manifest.Author;
                // The icon resource id embeds the kind; a kind text of Posting gives
                // {CHAT.R.Posting.Icon}.
                result.IconRID = "{CHAT.R." + result.Kind + ".Icon}";
            }
            else
            {
                // Without a manifest, the id is built from the entry's own kind in a different
                // order: {CHAT.R.Icon.<kind>}.
                result.IconRID = "{CHAT.R.Icon." + mentry.Self.Kind + "}";
            }

            // Only these two bucket types carry a content summary; the rest leave it unset.
            if (result is PostingBucket || result is MessageBucket)
            {
                result.ContentSummary = await DashboardBucketFactory.GetContentSummary(mentry);
            }

            return result;
        }

        private static async Task<string> GetContentSummary(IManifestEntry mentry)
        {
            // Stays null when the chosen file has no matching change in the entry.
            string result = null;

            var filenames = new System.Collections.Generic.List<string>();

            if (mentry.Manifest is IPublicationManifest pubman)
            {
                if (pubman.MainContentURI != null)
                {
                    filenames.Add(pubman.MainContentURI);
                }
            }
            // The list ends up with exactly one name: the manifest's main content URI, or else the
            // configured body file name.
            if (!filenames.Any())
            {
                filenames.Add(DORLERIA.Configuration.DORLERIAConfiguration.BodyFileName);
            }

            foreach (var filename in filenames)
            {
                var change = mentry.Self.ExtractChange(filename);

                if (change != null)
                {
                    DashboardBucketFactory.Trace("M5109-10: content summary from " + mentry.Path.Append(change.Name).ToRootedPath() + " ...");

                    // Content is decoded as UTF-8 and read whole before summarizing.
                    using (var content = await mentry.ReadContent(new[] { change.Name }))
                    {
                        using (var sr = new StreamReader(content, Encoding.UTF8))
                        {
                            result = new SummaryBuilder().WithContent(sr.ReadToEnd()).GetSummary();
                        }
                    }
                }
            }

            return result;
        }
    }
}
