/*
 * Abstract group base for pending states; it carries no data.
 */
namespace Security.ECAP.States;

internal abstract class Pending : ProtocolState
{
    protected Pending()
    {
    }
}
