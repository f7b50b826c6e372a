using DORLERIA.Replication.Abstract;
using System.Threading.Tasks;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using System;
using DORLERIA.Replication.Data;
using System.IO;
using Security.Certificates;
using System.Linq;
using Common;
using DORLERIA.Exceptions;

namespace DORLERIA.Replication.IO
{
    /// <summary>
    /// The <see cref="ReplicationBindTask"/> manages the durable acquisition of a CPK during a replication operation.
    /// </summary>
    internal class ReplicationBindTask : ReplicationTask<ReplicationBindResult>
    {
        /// <summary>
        /// The flag used to control encipherment of collections with absent security to a CPK when the binding
        /// operation was orginally initiated. Note that this flag may have been false, while the binding will
        /// create a payload which may have been encrypted to a <b>public</b> collection (and hence containing 
        /// no private key material) in the case that the member is not provisioned to decrypt the security.
        /// </summary>
        public bool AllowCreate { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationBindTask"/> class.
        /// </summary>
        /// <param name="context">the replication context.</param>
        public ReplicationBindTask(IReplicatorContext context) : base(context)
        {
        }

        /// <summary>
        /// Specify whether the binder should create DORLERIA collections that are missing 
        /// </summary>
        /// <param name="allow">true to allow creation</param>
        /// <returns>the binder </returns>
        public ReplicationBindTask WithAllowCreate(bool allow)
        {
            AllowCreate = allow;
            return this;
        }

        protected override void OnStart()
        {
            Work().ContinueWith(Complete);
        }

        /// <summary>
        /// Performs the asynchronous binding and acquisition operation
        /// </summary>
        /// <returns>the task performing the work.</returns>
        private async Task<ReplicationBindResult> Work()
        {
            ReplicationBindResult result = new ReplicationBindResult();
            

            // Group membership is tried first; collection security is consulted only when no
            // available member status was found.
            IGroupMemberStatus gmstatus = await TryAcquireGroupMember();
            // A null status, missing mapper service included, falls through to collection
            // security.
            if (gmstatus?.IsAvailable ?? false)
            {
                RC.RegisterCPK(gmstatus.ProtectionKeys);
                // The CPK is registered before the group certificate, so a certificate failure
                // still faults the task after the key is known.
                await RegisterGroupCertificate(gmstatus);
            }
            else
            {
                ICollectionSecurity colsec = await TryAcquireCollectionSecurity();
                if (colsec != null)
                {
                    Warning(Verbose, $"M4707-19: using collection security [{colsec}] ...");
                    // With AllowCreate the acquisition may create missing collection security,
                    // whose keys are then registered.
                    RC.RegisterCPK(await colsec.GetProtectionKeys());
                }
            }

            // Binding fails unless one of the two routes registered a CPK; the warning records the
            // disposition and user to diagnose which route failed.
            if (!RC.IsCPKAvailable)
            {
                Warning(true, $"E4539-15: DORLERIA collection {RC.CollectionURI.Quote()} protection key unavailable on repository {Repository.Location.Quote()}.", 
                    new { Disposition = gmstatus?.Disposition, UserName = RC.Security?.UserName }.ToDebugString());
                throw new ProtectionKeyUnavailableException("E4539-15: collection protection key unavailable.");
            }

            // The manifest binds the collection to the repository used for this bind and is the
            // only content of the result.
            CollectionManifestPublication manifest = new CollectionManifestPublication();
            manifest.CollectionURI = RC.CollectionURI;
            manifest.WithRepositoryBinding(RC.Repository.Location);
            result.Manifest = manifest;

            return result;
        }


        private async Task RegisterGroupCertificate(IGroupMemberStatus gmstatus)
        {
            SubscriptionResult sresult = await GroupCertificateSupplier.RegisterGroupCertificate(Repository, RC.Security, gmstatus.EncodedGMC);
        }

        /// <summary>
        /// Attempt to acquire the group member status for the operation.
        /// </summary>
        /// <returns>the group member status or null</returns>
        private async Task<IGroupMemberStatus> TryAcquireGroupMember()
        {
            IGroupMemberStatus result = null;

            // only try to acquire a group mapper if the mapper service is available.
            if ((RC.WSBUS is IServiceProvider bus) && bus.TryGetService(out IGroupSecurityFactory factory))
            {
                result = await factory.GetGroupMapper(RC.CollectionURI, RC.Repository, RC.Security).GetMemberStatus();
            }
            else
            {
                Warning(true, "W4539-04: group security mapper service unavailable.");
            }
            return result;
        }

        /// <summary>
        /// Attempts to acquire collection security.
        /// </summary>
        /// <returns>the collection security, if it isavailable from the collection's repository.</returns>
        private async Task<ICollectionSecurity> TryAcquireCollectionSecurity()
        {
            ICollectionSecurity result;
            try
            {
                result = await DORLERIASecurityOperations.AcquireCollectionSecurity(Security, RC.CollectionURI, RC.Repository, AllowCreate);
            }
            catch (FileNotFoundException)
            {
                result = null;
            }
            return result;
        }

        private void Complete(Task<ReplicationBindResult> t)
        {
            // On failure Result is not set, so consumers must check the completion error before
            // reading it.
            if (t.Exception is Exception xaction)
            {
                // The pruned exception is both logged and passed to SetComplete, so callers see
                // the significant error.
                xaction = xaction.PruneToSignificant();
                Warning(ShowWarnings, $"W4501-05: DORLERIA replication bind {Repository?.Location?.Quote()} failed [{xaction.GetType().Name}]: {xaction.Message}", 
                    xaction);
                SetComplete(xaction);
            }
            else
            {
                Result = t.Result;
                SetComplete(null);
            }
        }

    }
}
