using Security.Context;

namespace DORLERIA.Security.Collections
{
    /// <summary>
    /// A user the collection protection key is shared with.
    /// </summary>
    public interface ICollectionParticipant
    {
        string UserName { get; }

        /// <summary>
        /// The user's certificate; null until it is resolved.
        /// </summary>
        ISecurityContext Security { get; }
    }
}
