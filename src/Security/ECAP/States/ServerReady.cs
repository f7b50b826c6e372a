/*
 * Final server state after a Ticket is returned; it uses the implicit constructor.
 */
namespace Security.ECAP.States;

internal class ServerReady : Ready
{
}
