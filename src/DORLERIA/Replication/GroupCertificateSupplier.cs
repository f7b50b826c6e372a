/*
 * Registers the given bytes as a manifest with the repository's subscription service, obtained for
 * the acting security context. It uses the fixed action "register" and a fixed content type, and
 * returns the service's result.
 */
using System;
using System.Threading.Tasks;

using Common;
using Security.Context;

using DORLERIA.Extensions;

using DORLERIA.Security;
using DORLERIA.Security.Data;


namespace DORLERIA.Replication
    {
    public class GroupCertificateSupplier
        {
        public static async Task<SubscriptionResult> RegisterGroupCertificate(IRepositoryLocator repository, ISecurityContext actor, byte[] egmc)
            {
            repository.GetRepositoryService(out ISubscriptionService subscriber, actor);

            SubscriptionParameters sparam = new SubscriptionParameters();
            sparam.Action = "register";
            sparam.ContentType = "quasadex/gmc-4537-09";
            sparam.Content = egmc;

            SubscriptionResult sresult = await subscriber.RegisterManifest(sparam);

            return sresult;
            }

        }
    }
