/*
 * Abstract base for numeric atomic tokens, which also count as general strings.
 */
namespace Common.Tokens
{
    public abstract class Number : Atomic, GeneralString
    {
        protected Number() { }
    }
}
