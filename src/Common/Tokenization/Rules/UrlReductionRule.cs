/*
 * Base for URL rules, sharing the test for tokens that end a URL: semicolon, comma, vertical bar,
 * whitespace, angle brackets and end of file; null is not a terminator.
 */
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    abstract class UrlReductionRule : ReductionRule
    {
        protected bool IsTerminator(object token)
        {
            return
                token is Semicolon ||
                token is CommaSeparator ||
                token is VerticalBar ||
                token is Whitespace ||
                token is AngleBracketLeft ||
                token is AngleBracketRight||
                token is EndOfFile;
        }
    }
}
