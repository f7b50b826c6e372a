using System;
using System.Collections.Generic;

namespace Serialization {
    /// <summary>
    /// Lists all known serializable types.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    internal class MimeSerializationTypeSet : Common.ITypeSet {
        /// <summary>
        /// Gets all serializable types available in this assembly.
        /// </summary>
        public IEnumerable<Type> GetTypes() {
            // Types are listed explicitly, and this sequence is the full set this type set
            // exposes.
            yield return typeof(Serialization.MIME.MimeReadStream);
        }
    }
}
