/*
 * UNLOCK action: requires a Lock-Token (else 403), asks the file system to release it on the
 * target, and answers 204 No Content.
 */
namespace Communication.Server.DAV.Actions
{
    internal class DAV_UNLOCK : DAVAction
    {
        public DAV_UNLOCK(DAVContext davc)
            : base(davc)
        {}

        public override void Execute()
        {
            var lockid = Parameters.LockToken;
            if (lockid == null)
                throw new DAVException(403, "E4327-22: missing 'Lock-Token' in UNLOCK request.");

            FileSystem.Unlock(Info, lockid);

            Response.StatusCode = 204;
        }
    }
}
