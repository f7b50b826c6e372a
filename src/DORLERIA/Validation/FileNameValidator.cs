/*
 * Regex-based checks for file names and attribute names, each offered as a bool test and as a
 * validating extension that returns its argument or throws.
 */
using System.Text.RegularExpressions;

using Common;

using DORLERIA.Exceptions;

namespace DORLERIA.Validation
{
    public static class FileNameValidator
    {
        /// <summary>
        /// Regex-escaped characters a file name may not contain: backslash, slash, semicolon,
        /// colon, double quote, question mark, asterisk, bar and both angle brackets.
        /// </summary>
        private const string  _filenamenonchars =  @"\\\/\;\:\""\?\*\|\<\>";

        private const string _filenameexcludedset = "[^" + _filenamenonchars + @"]";

        /// <summary>
        /// The "+" requires at least one allowed character, so an empty string is rejected.
        /// </summary>
        private static readonly Regex _filename = new Regex("^" + _filenameexcludedset + "+$");

        private const string _attributenamecomponent = @"[A-Za-z0-9][A-Za-z0-9_\-]*";

        /// <summary>
        /// Matches ":$" followed by dot-separated components, for example ":$meta.size"; each
        /// component starts with a letter or digit and is captured under the group name elt.
        /// </summary>
        private static readonly Regex _attributename = new Regex("^" + @"\:\$" + 
            "(" + "?<elt>" + _attributenamecomponent + ")" + 
                @"(\." + "(?<elt>" + _attributenamecomponent + "))*" + "$");

        public static bool IsValidFileName(this string s)
        {
            return (s != null) && _filename.IsMatch(s);
        }

        public static bool IsValidAttributeName(this string s)
        {
            return (s != null) && _attributename.IsMatch(s);
        }

        public static string ValidateFileName(this string s)
        {
            if (IsValidFileName(s) == false) {
                throw new InvalidFileNameException($"E2610-09: argument {s.Quote()} was not accepted as a file-name.");
            }
            return s;
        }

        public static string ValidateAttributeName(this string s)
        {
            if (IsValidAttributeName(s) == false) {
                throw new InvalidAttributeNameException();
            }
            return s;
        }

        public static string ValidateAttributeOrFileName(this string s)
        {
            // Attribute names begin with a colon, which file names exclude, so a string passes at
            // most one of the two checks.
            if ((IsValidFileName(s) || IsValidAttributeName(s)) == false) {
                throw new InvalidFileNameException($"E2610-10: invalid file or attribute name {s.Quote()} not accepted.");
            }
            return s;
        }
    }
}
