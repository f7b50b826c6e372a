/*
 * MOVE action: the shared copy/move base with the move flag on.
 */
namespace Communication.Server.DAV.Actions
{
    internal class DAV_MOVE : DAVCopyMoveAction
    {
        public DAV_MOVE(DAVContext davc) : base ( davc, true )
        {}
    }
}
