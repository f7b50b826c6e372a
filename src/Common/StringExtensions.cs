using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common
{
    /// <summary>
    /// Quoting, joining and trimming helpers for strings.
    /// </summary>
    public static partial class StringExtensions
    {
        #region Quoting

        /// <summary>
        /// Encloses <paramref name="argument"/> in quotes of the given <paramref name="format"/>, escaping
        /// the quote character inside it.
        /// </summary>
        /// <exception cref="ArgumentNullException">The argument is null.</exception>
        public static string Quote(this string argument, QuoteFormat format = QuoteFormat.SingleQuoteEscapeDuplicate)
        {
            if (null == argument)
            {
                throw new ArgumentNullException(nameof(argument), "E4474-01: text to quote required.");
            }

            switch (format)
            {
                case QuoteFormat.SingleQuoteEscapeDuplicate:
                    return "'" + argument.Replace("'", "''") + "'";

                case QuoteFormat.RFC822AddrSpec:
                    return "<" + argument.Trim('<', '>', ' ', '\t') + ">";

                default:
                    throw new ArgumentException("E4474-02: quote format [" + format + "] was not supported.");
            }
        }

        /// <summary>
        /// Encloses an SQL identifier in square brackets, a closing bracket inside it doubled:
        /// <c>a]b</c> gives <c>[a]]b]</c>.
        /// </summary>
        public static string SQLIDQuote(this string argument)
        {
            if (null == argument)
            {
                throw new ArgumentNullException(nameof(argument), "E4474-03: identifier to quote required.");
            }
            return "[" + argument.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Encloses <paramref name="argument"/> in double quotes as a C (and C#) string literal, escaping
        /// backslash, double quote and control characters.
        /// </summary>
        public static string CQuote(this string argument)
        {
            if (null == argument)
            {
                throw new ArgumentNullException(nameof(argument), "E4474-04: text to quote required.");
            }

            var sb = new StringBuilder(argument.Length + 2);
            sb.Append('"');
            foreach (char c in argument)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\0': sb.Append("\\0"); break;
                    default:
                        if (c < ' ')
                        {
                            // Three octal digits end the escape in C and C# alike.
                            sb.Append("\\" + Convert.ToString(c, 8).PadLeft(3, '0'));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Encloses <paramref name="argument"/> in double quotes for a command line (cmd, batch files),
        /// an embedded double quote doubled.
        /// </summary>
        public static string QuoteHeavy(this string argument)
        {
            if (null == argument)
            {
                throw new ArgumentNullException(nameof(argument), "E4474-05: text to quote required.");
            }
            return "\"" + argument.Replace("\"", "\"\"") + "\"";
        }

        #endregion

        #region Lists

        /// <summary>
        /// Joins the string forms of the elements with <paramref name="delimiter"/>; a null delimiter
        /// stands for ", ", a null element for an empty string.
        /// </summary>
        public static string ToSeparatorList<T>(this IEnumerable<T> list, string delimiter = ", ")
        {
            if (null == list)
            {
                return null;
            }
            return string.Join(delimiter ?? ", ", list.Select(e => e?.ToString()));
        }

        /// <summary>
        /// Joins the strings without a delimiter.
        /// </summary>
        public static string StringConcat(this IEnumerable<string> list)
        {
            return string.Concat(list);
        }

        #endregion

        #region Paths

        /// <summary>
        /// Joins path names with slashes: a, b gives "a/b", no names an empty string.
        /// </summary>
        public static string ToPath(this IEnumerable<string> path)
        {
            return PathBuilder.CombineNames(path, "/");
        }

        /// <summary>
        /// Joins path names with slashes after a leading slash: a, b gives "/a/b", no names "/".
        /// </summary>
        public static string ToRootedPath(this IEnumerable<string> path)
        {
            return "/" + path.ToPath();
        }

        /// <summary>
        /// The names of the container <paramref name="levels"/> levels up: a, b, c with 1 gives a, b; a path with
        /// no more names than that gives no names.
        /// </summary>
        public static string[] GetContainerPathElements(this IEnumerable<string> path, int levels)
        {
            var names = path?.ToArray() ?? new string[0];
            return names.Take(Math.Max(0, names.Length - levels)).ToArray();
        }

        /// <summary>
        /// Splits a path (see <see cref="PathBuilder.Parse"/>) into its last name and its container.
        /// </summary>
        public static PathInfo SplitPathInfo(this string path)
        {
            return new PathInfo(PathBuilder.Parse(path));
        }

        #endregion

        #region Trimming and encoding

        /// <summary>
        /// Removes <paramref name="suffix"/> once from the end of the text when the text ends with it.
        /// </summary>
        public static string TrimSuffix(this string argument, string suffix)
        {
            return argument.EndsWith(suffix, StringComparison.Ordinal) ? argument.Substring(0, argument.Length - suffix.Length) : argument;
        }

        /// <summary>
        /// Removes <paramref name="prefix"/> once from the start of the text when the text starts with it.
        /// </summary>
        public static string TrimPrefix(this string argument, string prefix)
        {
            return argument.StartsWith(prefix, StringComparison.Ordinal) ? argument.Substring(prefix.Length) : argument;
        }

        /// <summary>
        /// Encodes the text as UTF-8, without byte order mark.
        /// </summary>
        public static byte[] ToUTF8(this string argument)
        {
            return Encoding.UTF8.GetBytes(argument);
        }

        #endregion
    }
}
