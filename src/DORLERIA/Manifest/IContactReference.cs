using Security.Context;

namespace DORLERIA.Manifest
{
    /// <summary>A known contact: its credential and the manifest entry it was read from.</summary>
    public interface IContactReference
    {
        /// <summary>The contact's credential.</summary>
        ISecurityContext Credential { get; }
        /// <summary>The manifest entry of the contact.</summary>
        IManifestEntry ManifestEntry { get; }
    }
}
