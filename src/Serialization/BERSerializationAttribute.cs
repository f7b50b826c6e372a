using System;
using System.Collections.Generic;

namespace Serialization {
    /// <summary>
    /// Represents a decorator object that describes serialization metadata types, used when reading and writing them to a file format.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public class BERSerializationAttribute : Attribute {
        /// <summary>
        /// Initializes a new instance of this class with the specified object tag.
        /// </summary>
        /// <param name="tag">The serial tag used to describe the decorated item.</param>
        public BERSerializationAttribute(int tag) {
            // Every tag created through this constructor is context-specific; no path here sets
            // IsContext to false.
            this.Number = tag;
            this.IsContext = true;
        }

        /// <summary>
        /// Gets the tag number associated with descore object.
        /// </summary>
        public int Number { get; private set; }
        /// <summary>
        /// Gets whether the tag is to be interpreted as a namespace or a context identifier.
        /// </summary>
        /// <remarks>if not true, this will be interpreted as a standard tag, per BER encoding.</remarks>
        public bool IsContext { get; private set; }
    }
}
