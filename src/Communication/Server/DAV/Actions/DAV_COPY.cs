/*
 * COPY action: the shared copy/move base with the move flag off.
 */
namespace Communication.Server.DAV.Actions
{
    internal class DAV_COPY : DAVCopyMoveAction
    {
        public DAV_COPY(DAVContext davc) : base ( davc, false )
        {
        }
    }
}
