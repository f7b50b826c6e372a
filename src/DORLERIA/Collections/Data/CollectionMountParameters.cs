/*
 * Options for mounting one collection, passed through CollectionEntry.WithParameters, which clones
 * them and fills in a default security context. A non-empty MountPath replaces the hash-based
 * default presentation path.
 */
using System.Collections.Generic;
using DORLERIA.Collections.Entries;
using Common;
using Security.Context;

namespace DORLERIA.Collections.Data {

    public class CollectionMountParameters {
        [ObjectDebugCompact]
        public ISecurityContext Security;
        public List<string> Repositories;
        public string MountPath;
        public bool CreateIf;
        public string ConnectionString;
        public string ContainerFile;
        public bool IsHidden;
        public bool IsPersistent;
        public bool IsDefaultDocument;
        public bool IsDefaultApplication;
        public bool IsReadOnly;
        public bool DisableAggregation;

        public CollectionMountParameters() { }

        public CollectionMountParameters(string filename) {
            MountPath = filename;
        }

        /// <summary>
        /// Shallow copy: the Repositories list is shared, so adding to it through the clone also
        /// changes the original.
        /// </summary>
        public CollectionMountParameters Clone() => (CollectionMountParameters)MemberwiseClone();

        public CollectionMountParameters WithRepository(string uri) {
            Repositories = Repositories ?? new List<string>();
            Repositories.Add(uri);
            return this;
        }

    }

}
