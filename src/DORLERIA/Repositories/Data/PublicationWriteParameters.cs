/*
 * Carries the inputs of a publication write as public fields with no behavior; each field is a
 * reference type and stays null until set.
 */
using System.Collections.Generic;

namespace DORLERIA.Repositories.Data {

    /// <summary>Encapsulates publications write parameters.</summary>
    public class PublicationWriteParameters {
        public string Action;
        public List<byte[]> Anchors;
        public string ContentType;
        public byte[] Content;
        public byte[] ContentKey;
        public string AttachmentIndex;
        public List<string> Readers;
        public List<string> Writers;
        public List<string> Owners;
        public RepositoryRetentionParameters Retention;
    }

}
