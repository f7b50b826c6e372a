/*
 * Top of the ECAProtocol00 to 04 chain; it adds only a constructor forwarding the initial state.
 */
namespace Security.ECAP.Implementation;

internal abstract class ECAProtocol0Z : ECAProtocol04KeyStore
{
    protected ECAProtocol0Z(ProtocolState initialstate)
        : base(initialstate)
    {
    }
}
