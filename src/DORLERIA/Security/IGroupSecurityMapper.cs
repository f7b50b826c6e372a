using System.Threading.Tasks;

namespace DORLERIA.Security
{
    /// <summary>
    /// The members of a group (a collection shared by member certificates) in its repository.
    /// </summary>
    public interface IGroupSecurityMapper
    {
        /// <summary>
        /// The status of the acting user's membership.
        /// </summary>
        Task<IGroupMemberStatus> GetMemberStatus();
    }
}
