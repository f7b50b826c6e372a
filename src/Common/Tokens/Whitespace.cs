/*
 * Abstract base for spacing tokens such as inline runs and line breaks.
 */
namespace Common.Tokens
{
    public abstract class Whitespace : Atomic
    {
        protected Whitespace()
        {
        }
    }
}
