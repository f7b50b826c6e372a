using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// Gives the group security mapper of a group.
    /// </summary>
    public interface IGroupSecurityFactory
    {
        /// <summary>
        /// The mapper of <paramref name="groupuri"/>; a null repository or actor stands for the default one.
        /// </summary>
        IGroupSecurityMapper GetGroupMapper(string groupuri, IRepositoryLocator repository = null, ISecurityContext actor = null);
    }
}
