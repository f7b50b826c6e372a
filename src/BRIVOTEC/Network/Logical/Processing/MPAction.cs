/*
 * Internal processing actions numbered implicitly from Discard at zero. Inserting or reordering
 * members shifts the values of the members after them.
 */
namespace BRIVOTEC.Network.Logical.Processing
{
    enum MPAction
    {
        Discard,
        Continue,
        Register,
        RecipientWait,
        RouteWait,
        MessageWait,
        MessageToRoute,
        MessageToNode,
        Close,
        MessageTranslate,
    }
}
