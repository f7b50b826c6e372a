/*
 * Distributed locking driver over a CUBE repository that keeps open lock handles by token key.
 * OpenHandle creates a DistributedLockRequest bound to this driver and registers it. UnRegister
 * removes a request again and only warns when the request is missing. The notification service is
 * resolved lazily and only once, from the repository locator for the configured location and
 * security.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Linq.Expressions;


using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;

using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Publications;
using DORLERIA.Configuration;

using Common;
using CUBE4744;

using Security.Context;
using DORLERIA.Drivers.CUBE.Locking;

namespace DORLERIA.Drivers.CUBE
{
    public class CubeLockingDriver
        : CubeDriverBase
        , IDistributedLockingService
    {
        // M4630
        // synchronization of the Notification Handle cannot be done in the constructor (synchronous), so this is driven lazilly.
        private readonly Lazy<Task<INotificationService>> _notifications;
        
        /// <summary>
        /// Keyed by each request's TokenKey; every read and write happens under a lock on this
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<string, DistributedLockRequest> _locks;

        public Task<INotificationService> Notifications
        {
            get
            {
                return _notifications.Value;
            }
        }

        public CubeLockingDriver(RepositoryDriverParameters parameters)
            : base(parameters)
        {
            _locks= new Dictionary<string, DistributedLockRequest>();
            // Lazy delays the asynchronous lookup until Notifications is first read. Every later
            // read shares that same task, even a faulted one.
            _notifications= new Lazy<Task<INotificationService>>(ValidateNotifications);
        }

        // M4630-13: force the notifications lazy
        private async Task<INotificationService> ValidateNotifications()
        {
            IRepositoryLocator locator;
            INotificationService rc;

            locator= RepositoryManager.Lookup(Parameters.Location);
            rc= await locator.GetProperty<INotificationService>(Parameters.Security);

            return rc;
        }

        // M4630-25
        public IDistributedLockHandle OpenHandle(byte[] anchorkey, bool exclusive)
        {
            DistributedLockRequest rc;

            lock (_locks)
            {
                rc= new DistributedLockRequest(this, anchorkey, exclusive);
                // Dictionary.Add throws ArgumentException when a request with the same TokenKey is
                // already registered.
                _locks.Add(rc.TokenKey, rc);
            }

            return rc;
        }

        // M4630-33
        internal void UnRegister(DistributedLockRequest handle)
        {
            lock (_locks)
            {
                // A handle that was removed twice, or never registered, only produces warning
                // W4612-01; no exception is thrown.
                if (!_locks.Remove(handle.TokenKey))
                    Warning(true, "W4612-01: DLM handle "+"["+handle+"] was not found, ignored.");
            }
        }
    }
}
