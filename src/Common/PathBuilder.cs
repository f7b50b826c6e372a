using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Splits slash separated paths into their names and joins names back into paths.
    /// </summary>
    public static class PathBuilder
    {
        /// <summary>
        /// Splits a path at every slash or backslash as <see cref="PathElements(string)"/> does: names are
        /// trimmed, blank and "." names dropped, so "/a//./b/" gives a, b and "/" or a null path gives no
        /// names; ".." is rejected.
        /// </summary>
        public static PathElements Parse(string path)
        {
            return new PathElements(path);
        }

        /// <summary>
        /// Joins the names with <paramref name="separator"/>, e.g. a, b gives "a/b".
        /// </summary>
        public static string CombineNames(IEnumerable<string> names, string separator)
        {
            return string.Join(separator, names);
        }

        /// <summary>
        /// Joins the names of several paths into one relative path; null parts are skipped, e.g.
        /// "Shared", "x/y" gives "Shared/x/y".
        /// </summary>
        public static string Combine(params string[] paths)
        {
            return CombineNames(paths.Where(p => null != p).SelectMany(Parse), "/");
        }

        /// <summary>
        /// Appends a relative <paramref name="path"/> to the URL <paramref name="baseurl"/> with one slash
        /// between them; with <paramref name="escape"/> each name of the path is percent-escaped.
        /// </summary>
        public static string CombineURL(string baseurl, string path, bool escape)
        {
            IEnumerable<string> names = Parse(path);
            if (escape)
            {
                names = names.Select(Uri.EscapeDataString);
            }
            return (baseurl ?? "").TrimEnd('/') + "/" + CombineNames(names, "/");
        }
    }
}
