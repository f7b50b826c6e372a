using System;
using DRATAVEL.SQL;

namespace DRATAVEL.Configuration.Components
{
    /// <summary>
    /// Lists the types that provide database access.
    /// </summary>
    class DRATAVEL_DATABASE_ComponentTypeSet
    {
        // CUBE#4465: types supporting database access.

        #region Type Collection

        /// <summary>
        /// This is the effective type collection. Do not delete.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(DRATAVELDatabaseAccessor), 
            typeof(DRATAVELDatabaseFactory),
            typeof(DRATAVELDatabaseSchema),
        };
        #endregion
    }
}
