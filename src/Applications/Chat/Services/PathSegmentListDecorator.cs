/*
 * Fills in display names and icon resource ids for the segments of a chat path, looking each
 * prefix of the path up in the manifest cache. Segment 0 is never decorated, and each later
 * segment i is resolved from the names of segments 1 through i. Segments are updated in place, one
 * at a time, and the same list is returned.
 */
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    public class PathSegmentListDecorator
    {
        private IManifestCache Cache { get; }

        public PathSegmentListDecorator(IManifestCache manifestcache)
        {
            this.Cache = manifestcache ?? throw new ArgumentNullException(nameof(manifestcache));
        }

        public async Task<ChatPathSegmentList> Decorate(ChatPathSegmentList argument)
        {
            int nseg = argument.Segments.Count;
            // Drops segment 0, so path.Take(i) is the prefix ending at segment i; with segments
            // [root, a, b], i=1 looks up ["a"] and i=2 looks up ["a","b"] with last true.
            var path = argument.Segments.Skip(1).Select(s => s.Name).ToArray();

            for (int i = 0x1; i < nseg; ++i)
            {
                var segment = argument.Segments[i];

                await this.DecorateSegment(segment, path.Take(i), (i + 1) == nseg); // are we last
            }

            return argument;
        }

        private async Task<ChatPathSegment> DecorateSegment(ChatPathSegment segment, IEnumerable<string> path, bool last)
        {
            IPublicationManifest manifest = default(IPublicationManifest);
            string dname = null; string iconrid = null;
            var mentry = await this.Cache.GetEntry(path);

            if (mentry != null && (manifest = mentry.Manifest) != null)
            {
                dname = manifest.DisplayName;
                iconrid = ContentTypeSelector.GetIconFromManifestKind(manifest.ManifestKindText);
            }

            // Falls back to the raw segment name when there is no entry or no manifest.
            dname = dname ?? segment.Name;
            
            int nlen = dname.Length;

            // Names over 24 characters shrink to the first 10 and last 10 characters around " ..
            // ", which is 24 characters; a 30-character name drops its middle 10.
            if (24 < nlen)
            {
                dname = (dname.Substring(0, 10) + " .. " + dname.Substring(nlen - 10, 10));
            }

            // Without a manifest, the final segment gets the POST template icon and every earlier
            // one gets the page container icon.
            iconrid = iconrid ?? ContentTypeSelector.GetIconResource(last ? DORLERIA.Changes.Template.POST : DORLERIA.Changes.Template.PageContainer, segment.Name);

            segment.DisplayName = dname;
            segment.IconRID = iconrid;

            return segment;
        }
    }
}
