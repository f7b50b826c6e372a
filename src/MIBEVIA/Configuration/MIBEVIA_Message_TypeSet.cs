/*
 * Defines a composite type set for error, status, join, validation, mint and melt messages, with
 * MIBEVIA_AccountBook_TypeSet as its only child set. GetAdditionalTypes returns the static message
 * array and GetTypeSets yields the child. GetTypes passes this instance to
 * CompositeTypeSetHelper.GetAllTypes to build the combined list.
 */
using System;
using System.Collections.Generic;

using Common;

using MIBEVIA.Messages;

namespace MIBEVIA.Configuration
{
    // Messages that are not part of the account book object.
    internal class MIBEVIA_Message_TypeSet : ICompositeTypeSet
    {
        #region ICompositeTypeSet implementation

        public IEnumerable<Type> GetAdditionalTypes()
        {
            return _types;
        }

        public IEnumerable<Type> GetTypes()
        {
            return CompositeTypeSetHelper.GetAllTypes(this);
        }

        public IEnumerable<ITypeSet> GetTypeSets()
        {
            // Each enumeration creates a new child instance. Because the child's array is static,
            // every instance hands out the same types.
            yield return new MIBEVIA_AccountBook_TypeSet();
        }

        #endregion

        #region - Attributes -

        private static readonly Type[] _types =
        {
            typeof(ErrorIndication),
            typeof(ServiceStatusRequest),
            typeof(ServiceStatusResponse),
            typeof(JoinRequest),
            typeof(JoinResponse),
            typeof(ValidationRequest),
            typeof(ValidationResponse),
            typeof(MIBEVIA.Messages.MintRequest),
            typeof(MIBEVIA.Messages.MintResponse),
            typeof(MIBEVIA.Messages.MeltRequest),
            typeof(MIBEVIA.Messages.MeltResponse),
        };

        #endregion
    }
}
