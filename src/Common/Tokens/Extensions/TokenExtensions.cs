using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens.Extensions
{
    /// <summary>
    /// Joins the texts of tokens the way they stood in the input.
    /// </summary>
    public static class TokenExtensions
    {
        /// <summary>
        /// Joins the token texts without a separator, so a composite reads as its source text
        /// (with omitted whitespace left out).
        /// </summary>
        public static string ToSeparatorList( this IEnumerable<Token> tokens )
        {
            return tokens.Select( t => t?.Value ).ToSeparatorList();
        }

        /// <summary>
        /// Joins token texts without a separator; null texts add nothing.
        /// </summary>
        public static string ToSeparatorList( this IEnumerable<string> texts )
        {
            return string.Concat( texts.Where( t => t != null ) );
        }
    }
}
