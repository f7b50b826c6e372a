using System.Threading.Tasks;

using DORLERIA.Publications;
using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// The members of a group (a collection shared by member certificates) in its repository.
    /// </summary>
    public interface IGroupSecurityMapper
    {
        Task<GroupSecurityStatus> GetStatus();

        /// <summary>
        /// The status of the acting user's membership.
        /// </summary>
        Task<IGroupMemberStatus> GetMemberStatus();

        /// <summary>
        /// Publishes the certificates of new members and withdraws those of former ones.
        /// </summary>
        Task Apply(SharingGroup sgroup);
    }
}
