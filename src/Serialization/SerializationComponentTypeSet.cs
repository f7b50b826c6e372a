/*
 * Reports, through the ITypeSet interface, a fixed list of types drawn from the NBCompact, HTML,
 * MIME and OBTANOR serialization namespaces.
 */
using System;
using System.Collections.Generic;

namespace Serialization {
    /// <summary>
    /// Lists all known serializable types.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    internal class SerializationComponentTypeSet : Common.ITypeSet {
        /// <summary>
        /// Gets all serializable types available in this assembly.
        /// </summary>
        public IEnumerable<Type> GetTypes() {
            // As an iterator, the method yields the nine types lazily and in the same order on
            // every enumeration.
            yield return typeof(Serialization.NBCompact.NBCompactSerializer);
            yield return typeof(Serialization.NBCompact.NBCompactDeserializer);
            yield return typeof(Serialization.NBCompact.NBCompactTypeMapBuilder);
            yield return typeof(Serialization.HTML.BrowserHtmlWriter);
            yield return typeof(Serialization.MIME.MailHeaderNames);
            yield return typeof(Serialization.MIME.MimeHeaderFactory);
            yield return typeof(Serialization.OBTANOR.S4450SerializerBase);
            yield return typeof(Serialization.OBTANOR.IS4450SerializerExtensions);
            yield return typeof(Serialization.OBTANOR.BinaryReaderWriterExtensions);
        }
    }
}
