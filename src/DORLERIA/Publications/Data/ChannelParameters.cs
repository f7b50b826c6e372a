/*
 * Inputs for a message channel: security context, target repositories, anchor kind and queue
 * identifier.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region ChannelParameters

    public class ChannelParameters
    {
        public global::Security.Context.ISecurityContext Security;

        public List<IRepositoryLocator> Repositories;

        public string AnchorKind;

        public string QueueIdentifier;
    }

    #endregion
}
