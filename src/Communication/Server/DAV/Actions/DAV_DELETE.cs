/*
 * DELETE action: the target must exist (else 404) and must pass the precondition and lock checks
 * before the file system deletes it.
 */
namespace Communication.Server.DAV.Actions
{
    internal class DAV_DELETE : DAVAction
    {
        public DAV_DELETE(DAVContext davc) : base(davc)
        {
        }

        public override void Execute()
        {
            var dbinding = Info;
            if (!dbinding.IsExisting)
                throw new DAVException(404);

            /* check preconditions */
            CheckPreconditionsAndLocks (dbinding, true);

            FileSystem.Delete ( dbinding );
        }
    }
}
