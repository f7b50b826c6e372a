/*
 * Source key plus a tag set filled through chainable helpers that return the same instance.
 */
using System.Collections.Generic;

namespace MIF.Data
{
    public class MISourceParameters
    {
        public string Key;
        public HashSet<string> Tags;

        public MISourceParameters WithTags(IEnumerable<string> tags)
        {
            // A null tag sequence is ignored.
            if (tags != null)
            {
                foreach (var tag in tags) WithTag(tag);
            }
            return this;
        }

        public MISourceParameters WithTag(string tag)
        {
            // The set is created on first use, and duplicate tags collapse into one entry.
            Tags = Tags ?? new HashSet<string>();
            Tags.Add(tag);
            return this;
        }
    }
}
