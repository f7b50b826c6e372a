/*
 * Concrete file delimiter token, also without a pattern or default text.
 */
namespace Common.Tokens
{
    public sealed class StartOfFile : FileDelimiter
    {
        public StartOfFile()
        {
        }
    }
}
