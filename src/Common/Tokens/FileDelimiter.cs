/*
 * Abstract base of the StartOfFile and EndOfFile marker tokens.
 */
namespace Common.Tokens
{
    public abstract class FileDelimiter : Token
    {
        protected FileDelimiter()
        {
        }
    }
}
