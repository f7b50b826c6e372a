/*
 * Holds a repository location's stored settings as plain fields with no behavior; unset fields
 * keep defaults: null, zero, false, DateTime.MinValue.
 */
using System;

namespace DORLERIA.Repositories.Data {

    /// <summary>Contains the stored settings of a repository location.</summary>
    public class RepositorySettings {
        public string Location;
        public byte[] StorageKey;
        public int SearchPriority;
        public RepositoryFeature SearchFeatures;
        public bool CanWrite;
        public string TrustedOwner;
        public string DisplayName;
        public DateTime LastStatus;
    }
}
