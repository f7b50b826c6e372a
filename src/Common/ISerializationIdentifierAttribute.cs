using System;

namespace Common
{
    /// <summary>
    /// An attribute that identifies a type for serialization: by a numeric tag within a realm, or
    /// by a GUID.
    /// </summary>
    public interface ISerializationIdentifierAttribute
    {
        /// <summary>
        /// The numeric identifier; meaningful when <see cref="IsGuid"/> is false.
        /// </summary>
        int Tag { get; }

        bool IsGuid { get; }

        Guid Guid { get; }

        /// <summary>
        /// The realm the identifier belongs to, or null for any realm.
        /// </summary>
        string Realm { get; }
    }
}
