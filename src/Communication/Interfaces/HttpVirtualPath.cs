/*
 * Holds a request path as an array of segments, optionally nested under another HttpVirtualPath as
 * prefix, and renders it back as a slash-joined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

namespace Communication.Interfaces
{
    public class HttpVirtualPath
    {
        public readonly HttpVirtualPath Prefix;

        public readonly string[] Path;

        public bool HasTrailingPathSeparator { get; set; }

        public HttpVirtualPath(string path, HttpVirtualPath prefix = null)
        {
            // Only the string constructor sets this flag; the enumerable constructor leaves it
            // false.
            HasTrailingPathSeparator = path.EndsWith("/");
            Path = PathBuilder.Parse(path).ToArray();
            Prefix = prefix;
        }

        public HttpVirtualPath(IEnumerable<string> path, HttpVirtualPath prefix = null)
        {
            Path = path.ToArray();
            Prefix = prefix;
        }

        public override string ToString()
        {
            // The prefix renders recursively: a prefix with Path {a} and Path {b,c} gives
            // "[/a]/b/c", and with no prefix it gives "/b/c".
            return Prefix != null ? ("[" + Prefix + "]/" + Path.ToSeparatorList("/")) : (@"/" + Path.ToSeparatorList("/"));
        }

        public string GetRelative(bool withleadingseparator)
        {
            // Ignores Prefix and the trailing separator flag.
            return (withleadingseparator ? "/" : string.Empty) + Path.ToSeparatorList("/");
        }

    }
}
