using DORLERIA.Security.Collections;
using DORLERIA.Security.Data;
using DORLERIA.Security.Publications;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Security.Context;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Streams;
using DORLERIA.Extensions;
using DORLERIA.Streams.Caching;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;


namespace DORLERIA.Security
{
    /// <summary>
    /// DORLERIASecurityOperations implements security related methods for the following DORLERIA layers:
    /// 
    /// 1. Collection
    /// 2. Publication 
    /// 
    /// </summary>
    public static class DORLERIASecurityOperations
    {
        /// <summary>
        /// Acquire a <see cref="ICollectionSecurity"/> object from the database based
        /// on the input parameters.  The object is created if it does not already exist.
        /// </summary>
        public static async Task<ICollectionSecurity> AcquireCollectionSecurity(
            this ISecurityContext security,
            string collectionuri,
            IRepositoryLocator repository = null,
            bool allowcreate = false,
            ICertificateResolver resolver = null,
            SharingGroup sgroup = null)
        {
            var csp = new CollectionSecurityParameters();

            csp.Actor = security;
            csp.CollectionURI = collectionuri;
            csp.Repository = repository;
            csp.AllowCreate = allowcreate;
            csp.Resolver = resolver;
            csp.SG = sgroup;

            return await AcquireCollectionSecurity(csp);
        }


        /// <summary>
        /// Create or find <see cref="ICollectionSecurity"/> object.
        /// </summary>
        public static async Task<ICollectionSecurity> AcquireCollectionSecurity(CollectionSecurityParameters p)
        {
            // Only fails fast on a null actor; it does not check the other parameters.
            var actor = ValidateSecurityContext(p.Actor);

            var colluri = CollectionUriValidator.NormalizeCollectionURI(p.CollectionURI);

            // The cache key combines the normalized collection URI and user name, so the same
            // collection for a different user gets a separate security object; a null URI still
            // hashes, as ":" plus the user name.
            var cachekey = (colluri?.ToString() + ":" + p.Actor.UserName).ToSHA256();
            // Attach reuses an existing object for the key, so the sharing group below may be
            // applied again to an already cached object.
            var result = StreamKeyManager.Attach(cachekey, (k) => new CollectionSecurity(p));

            // add any sharing-participants (e.g., if create or search locates the collection) for multiple-recipient protection...
            if (p.SG != null)
            {
                result.Participants.Apply(p.SG, true /* = apply read- and write- permissions, or read-only permission = false */);
            }

            // The protection key is acquired after participants are applied, so it can cover every
            // sharing recipient.
            await result.AcquireProtectionKey(p.AllowCreate);

            return result;
        }


        /// <summary>
        /// For the specified <see cref="ICollectionSecurity"/> object, apply a sharing-group definition on its set of sharing-participants.
        /// </summary>
        public static async Task ApplySharingGroup(this ICollectionSecurity colsec, SharingGroup sgroup, ICertificateResolver resolver)
        {
            await colsec.Participants.ApplySharingGroup(sgroup, resolver);
        }


        /// <summary>
        /// For the specified <see cref="ParticipantCollection"/> object, apply a sharing-group definition on its set of <see cref="SharingParticipant"/>s.
        /// </summary>
        public static async Task ApplySharingGroup(this ParticipantCollection pcol, SharingGroup sgroup, ICertificateResolver resolver = null)
        {
            // An explicit resolver takes precedence over the collection's own; if neither exists
            // the call fails before any participant is added.
            resolver = resolver ?? pcol.Resolver ?? throw new ArgumentNullException(nameof(resolver));

            // Stops at the first unresolved user; participants added before it stay in the
            // collection.
            foreach (var p in sgroup.Participants)
            {
                var lresult = await resolver.Lookup(p.UserName, parameters: null);
                if (lresult.Error != null)
                {
                    throw new ApplicationException("E4526-01: user " + p.UserName.Quote() + " was not resolved.", lresult.Error);
                }

                pcol.Add(lresult.Security);
            }
        }


        /// <summary>
        /// Create a partial publication-security state (e.g., not 'locked' for serialization)
        /// based on caller input.  Sets protocol to the latest.
        /// </summary>
        public static IPublicationProtection CreatePublicationProtection(ISecurityContext actor)
        {
            return new PublicationProtection4999(actor);
        }


        private static ISecurityContext ValidateSecurityContext(ISecurityContext security)
        {
            if (security == null)
            {
                throw new ArgumentException("E4942-06: security context required.");
            }

            return security;
        }
    }
}
