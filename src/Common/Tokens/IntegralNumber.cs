/*
 * Abstract number base from which DecimalInteger derives.
 */
namespace Common.Tokens
{
    public abstract class IntegralNumber : Number
    {
        protected IntegralNumber()
        {
        }
    }
}
