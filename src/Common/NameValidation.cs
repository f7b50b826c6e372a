using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Checks the syntax of names: host and email names, identifiers, file names, display names.
    /// Every check gives false for null.
    /// </summary>
    public static class NameValidation
    {
        /// <summary>The atext characters of RFC 2822 (no dot, no blank).</summary>
        const string ATEXT = @"[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]";

        /// <summary>A host name label: letters, digits and inner dashes, at most 63 characters.</summary>
        const string LABEL = @"[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";

        /// <summary>Two or more labels, the last one (the top-level domain) starting with a letter.</summary>
        const string HOSTNAME = LABEL + @"(?:\." + LABEL + @")*\.[A-Za-z](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";

        static readonly Regex HostNameParser = new Regex("^" + HOSTNAME + "$", RegexOptions.CultureInvariant);
        static readonly Regex EmailNameParser = new Regex("^" + ATEXT + @"+(?:\." + ATEXT + "+)*@" + HOSTNAME + "$", RegexOptions.CultureInvariant);
        static readonly Regex IdentifierParser = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
        static readonly Regex DashedStringParser = new Regex(@"^[A-Za-z0-9]+(?:-[A-Za-z0-9]+)*$", RegexOptions.CultureInvariant);
        static readonly Regex Base32IdentifierParser = new Regex(@"^[A-Z2-7]+$", RegexOptions.CultureInvariant);
        // Words of atext or of letters and digits beyond ASCII, one blank between them.
        static readonly Regex DisplayNameParser = new Regex(@"^(?:" + ATEXT + @"|[\p{L}\p{M}\p{N}])+(?: (?:" + ATEXT + @"|[\p{L}\p{M}\p{N}])+)*$", RegexOptions.CultureInvariant);

        /// <summary>The characters no file name may hold (on any platform the data travels to).</summary>
        static readonly char[] InvalidFileNameCharacters = "<>:\"/\\|?*".ToCharArray();

        /// <summary>
        /// A fully qualified DNS name of two or more labels, e.g. "mail.example.org"; a single label such
        /// as "localhost" or an address such as "10.0.0.1" is not one. At most 253 characters.
        /// </summary>
        public static bool ValidateHostName(string argument)
        {
            return null != argument && argument.Length <= 253 && HostNameParser.IsMatch(argument);
        }

        /// <summary>
        /// An email name (addr-spec) "local@host": a dot-atom local part and a qualified host name.
        /// </summary>
        public static bool ValidateEmailName(string argument)
        {
            return null != argument && argument.Length <= 320 && EmailNameParser.IsMatch(argument);
        }

        /// <summary>
        /// A name that stands for itself across hosts: an email name or a qualified host name.
        /// </summary>
        public static bool IsQualifiedName(string argument)
        {
            return ValidateEmailName(argument) || ValidateHostName(argument);
        }

        /// <summary>
        /// An identifier: a letter or underscore, then letters, digits and underscores.
        /// </summary>
        public static bool ValidateIdentifier(string argument)
        {
            return null != argument && IdentifierParser.IsMatch(argument);
        }

        /// <summary>
        /// Words of letters and digits joined by single dashes, e.g. "original-repository".
        /// </summary>
        public static bool ValidateDashedString(string argument)
        {
            return null != argument && DashedStringParser.IsMatch(argument);
        }

        /// <summary>
        /// A non-empty string of the characters of <see cref="Base32Encoding.Table"/>.
        /// </summary>
        public static bool ValidateBase32Identifier(string argument)
        {
            return null != argument && Base32IdentifierParser.IsMatch(argument);
        }

        /// <summary>
        /// A display name of a mail participant: words of RFC 2822 atext (or non-ASCII letters) with
        /// single blanks between them; a dot is not allowed.
        /// </summary>
        public static bool ValidateDisplayName(string argument)
        {
            return null != argument && DisplayNameParser.IsMatch(argument);
        }

        /// <summary>
        /// One name of a path: not empty, not "." or "..", no control character, none of
        /// &lt;&gt;:"/\|?* and no blank at either end.
        /// </summary>
        public static bool ValidateFileName(string argument)
        {
            return !string.IsNullOrEmpty(argument)
                && argument != "." && argument != ".."
                && argument.Trim() == argument
                && argument.IndexOfAny(InvalidFileNameCharacters) < 0
                && !argument.Any(char.IsControl);
        }
    }
}
