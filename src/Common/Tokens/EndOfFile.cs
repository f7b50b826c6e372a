/*
 * Concrete file delimiter token with neither a pattern nor default text.
 */
namespace Common.Tokens
{
    public sealed class EndOfFile : FileDelimiter
    {
        public EndOfFile()
        {
        }
    }
}
