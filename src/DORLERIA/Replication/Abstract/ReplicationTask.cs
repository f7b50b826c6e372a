/*
 * Base for replication tasks that takes repository, security and protection from an
 * IReplicatorContext. The default Protection is an Aes3424Protection keyed with the context's
 * COLSEC.CPK. It is built on first access. GetProtection builds a separate one for a key looked up
 * by identifier.
 */
using System;
using Common;
using DORLERIA.Streams.Abstract;
using DORLERIA.Exceptions;
using DORLERIA.Security;
using DORLERIA.Diagnostics;
using Security.Interfaces;
using Security.Protection;

namespace DORLERIA.Replication.Abstract
{
    public abstract class ReplicationTask<R> : RepositoryTask<R> where R : new()
    {
        protected IReplicatorContext RC { get; }

        protected IRepositoryLocator Repository => RC.Repository;

        protected global::Security.Context.ISecurityContext Security => RC.Security;

        private readonly Lazy<ISecurityProtocolProtection> _protection;

        protected ISecurityProtocolProtection Protection => _protection.Value;

        protected ReplicationTask(IReplicatorContext context)
        {
            RC = context ?? throw new ArgumentNullException(nameof(context));

            // Lazy delays setting the key until Protection is first read, so a task that never
            // reads it never touches COLSEC.
            _protection = new Lazy<ISecurityProtocolProtection>(ValidateProtection);
        }

        /// <summary>
        /// Verbose when the base says so or the replication task trace flag is on.
        /// </summary>
        protected override bool Verbose =>
            base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAReplicationTaskTraceFlag));

        /// <summary>
        /// keyid goes in as the lookup value and comes out as the found key's own KeyIdentifier. An
        /// unknown key throws ProtectionKeyUnavailableException. Each call returns a new
        /// protection.
        /// </summary>
        protected ISecurityProtocolProtection GetProtection(ref string keyid)
        {
            ICollectionProtectionKey cpk = RC.LookupCPK(keyid);

            if (cpk is null)
            {
                throw new ProtectionKeyUnavailableException("E4707-14: collection protection key " +
                    DigestFormatter.To20String(keyid) + " unavailable.");
            }

            var result = new Aes3424Protection();

            result.SetKey(cpk);
            keyid = cpk.KeyIdentifier;

            return result;
        }

        private ISecurityProtocolProtection ValidateProtection()
        {
            var result = new Aes3424Protection();
            result.SetKey(RC.COLSEC.CPK);

            return result;
        }
    }
}
