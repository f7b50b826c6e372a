/*
 * Internal processing states numbered implicitly from Initial at zero to Completed at 13, with
 * Failed at 12.
 */
namespace BRIVOTEC.Network.Logical.Processing
{
    enum MPState
    {
        Initial,
        Register,
        RecipientWait,
        Routing,
        Dispatch,
        WaitMessage,
        Translate,
        Convey,
        Execute,
        Transmit,
        Deliver,
        Connector,
        Failed,
        Completed
    }
}
