/*
 * Pending state carrying no markers, identified by type alone.
 */
namespace Security.ECAP.States;

internal class ClientResponsePrepare : Pending
{
    public ClientResponsePrepare()
    {
    }
}
