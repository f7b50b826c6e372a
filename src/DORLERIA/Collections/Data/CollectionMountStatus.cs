/*
 * Snapshot built by CollectionEntry.GetMountStatus; CollectionKey holds the SHA-256 of the
 * collection URI, and State holds the state's ToString text.
 */
namespace DORLERIA.Collections.Data {
    public class CollectionMountStatus {
        public int ID;
        public string CollectionURI;
        public byte[] CollectionKey;
        public string FileName;
        public bool HasManifest;
        public bool IsApplication;
        public bool IsLocal;
        public bool IsHidden;
        public bool IsReplicated;
        public bool IsPersistent;
        public bool IsWritable;
        public string State;
        public string UserName;

    }

}
