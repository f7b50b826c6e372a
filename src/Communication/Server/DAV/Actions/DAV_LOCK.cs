/*
 * A LOCK action whose synchronous and asynchronous paths take the same steps. First, an existing
 * target is checked against preconditions, or a missing one is created as an empty file. Next, the
 * lock is taken when the request carried lock info. Finally, the lock-discovery response is sent.
 */
using System;
using System.Threading.Tasks;

using Communication.Interfaces.DAV;

namespace Communication.Server.DAV.Actions
{
    internal class DAV_LOCK : DAVAction, IActionAsync
    {
        private TaskCompletionSource<int> Completor { get; }

        public DAV_LOCK(DAVContext davc) : base(davc)
        {
            Completor = new TaskCompletionSource<int>();
        }

        public async Task<int> BeginExecute()
        {
            var dbinding = Info;
            // An existing target must pass preconditions first; a missing target is created before
            // locking, so locking a new name leaves a file behind.
            if (dbinding.IsExisting)
                CheckPreconditionsAndLocks(dbinding, true);
            else
                dbinding = FileSystem.CreateFile(dbinding);

            var lockinfo = Parameters.LockInfo;
            ILockToken locktoken = null;
            // Without lock info no new lock is taken, and discovery is still sent with a null
            // token.
            if (lockinfo != null)
            {
                locktoken = await FS2.LockAsync(dbinding, lockinfo, Parameters.Timeout);
                // A null token means the lock was not granted: the status becomes 423 Locked, yet
                // the discovery body is still sent.
                if (locktoken == null)
                    Response.StatusCode = 423;
            }

            var response = FS2.LockDiscovery (dbinding, locktoken);
            SendResponse (response);
            return 0;
        }

        public override void Execute()
        {
            var dbinding = Info;
            if (dbinding.IsExisting)
                CheckPreconditionsAndLocks(dbinding, true);
            else
                dbinding = FileSystem.CreateFile(dbinding);

            var lockinfo = Parameters.LockInfo;
            ILockToken locktoken = null;
            if (lockinfo != null)
            {
                locktoken = FS2.Lock(dbinding, lockinfo, Parameters.Timeout);
                if (locktoken == null)
                    Response.StatusCode = 423;
            }

            var response = FS2.LockDiscovery (dbinding, locktoken);
            SendResponse (response);
        }
    }
}
