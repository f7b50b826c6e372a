/*
 * Adapter states, with Initial as the zero default and Promoted as the other state.
 */
namespace BRIVOTEC.Network.Services.Resolver
{
    public enum ServiceAdapterState
    {
        Initial,
        Promoted
    }
}
