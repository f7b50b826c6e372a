/*
 * Declares the internal delegate for connection availability events.
 */
namespace BRIVOTEC.Network.Physical.Connections
{
    delegate void ConnectionAvailabilityEventHandler(object sender, ConnectionAvailabilityEventArgs e);
}
