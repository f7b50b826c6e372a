using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common {
    /// <summary>
    /// Provides a method to create a wildcard matching <see cref="Regex"/> from a set of strings, and allowing for a comparison using the * and ? chars, similar to how DOS/Linux commands handle file names.
    /// </summary>
    public static class WildcardFactory {
        /// <summary>
        /// Build a regular-expression <see cref="Regex"/> out of an array of strings allowing both the DOS &amp; Linux wildcards into a partial matching pattern.
        /// </summary>
        public static Regex BuildWildcards(IEnumerable<string> wildcards) {
            Regex r;
            var sb = new StringBuilder();

            // Anchored so the whole input must match one alternative, e.g. "*.txt" and "a?c" give
            // ^(.*\.txt|a.c)$.
            sb.Append("^(");
            var first = true;
            // No wildcards gives "^()$", which matches only the empty string; an empty wildcard
            // likewise adds an alternative that matches only empty input.
            foreach (var wc in wildcards) {
                if (!first) sb.Append('|');
                else first = false;

                foreach (var ch in wc) {
                    if (ch == '*') {
                        sb.Append(".*");
                    }
                    else if (ch == '?') {
                        sb.Append(".");
                    }
                    else {
                        // Every other character is escaped individually, so regex metacharacters
                        // in a pattern match literally.
                        sb.Append(Regex.Escape(ch.ToString()));
                    }
                }
            }
            sb.Append(")$");

            r = new Regex(sb.ToString(), RegexOptions.IgnoreCase);

            return r;
        }

        /// <summary>
        /// Build a regular-expression <see cref="Regex"/> out of the specified <paramref name="list"/> of strings.
        /// </summary>
        /// <param name="list">A list of strings using commas, semi-colons, vertical bar, or space as delimiter of whole wildcard names.</param>
        /// <returns></returns>
        public static Regex BuildWildcardsFromList(string list) {
            // Consecutive delimiters leave empty pieces, which are dropped. Because space is a
            // delimiter, a single pattern cannot contain a space.
            return BuildWildcards(list.Split(new char[] { ';', ',', ' ', '|' })
                                      .Select(u => u.Trim())
                                      .Where(u => u.Length > 0));
        }

        /// <summary>
        /// Build a regular-expression <see cref="Regex"/> out of the specified <paramref name="wildcard"/> string.
        /// </summary>
        /// <param name="wildcard">A wildcard name.</param>
        public static Regex BuildWildcards(string wildcard) {
            return BuildWildcards(new string[] { wildcard });
        }
    }
}
