using System;
using System.Collections.Generic;

using MIBEVIA.Data.Consensus;

namespace MIBEVIA.Configuration
{
    // These classes have the attributes of the attachment array specified
    // within defined Records.
    internal class MIBEVIA_ConsensusAttachment_TypeSet : Common.ITypeSet
    {
        /// <summary>
        /// These record attachment types are exposed through ITypeSet.
        /// </summary>
        public IEnumerable<Type> GetTypes() => _types;

        #region - Attributes -

        private static readonly Type[] _types =
        {
            typeof(AccountRegistration),
            typeof(AccountState),
            typeof(CoinInFlight),
            typeof(CoinReceipt),
            typeof(ServiceMembership),
        };

        #endregion
    }
}
