using System.Threading.Tasks;

using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// A repository service that takes manifests (group certificates, access control, vouchers) and answers each.
    /// </summary>
    public interface ISubscriptionService
    {
        Task<SubscriptionResult> RegisterManifest(SubscriptionParameters parameters);
    }
}
