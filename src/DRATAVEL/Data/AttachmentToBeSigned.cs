using System;
using System.Linq;

using Common;

namespace DRATAVEL.Data
{
    /// <summary>
    /// Signature content definition.
    /// </summary>
    public class AttachmentToBeSigned
    {
        /// <summary>
        /// Needed for serializers that create the object first and then set its fields.
        /// </summary>
        public AttachmentToBeSigned() {}

        public AttachmentToBeSigned(byte []anchorkey, byte[] contentkey, String contenttype, String index)
        {
            this.AnchorKey = anchorkey;
            this.ContentKey = contentkey;
            this.ContentType = contenttype;
            this.Index = index;
        }

        /// <summary>
        /// Copies content key, type and index from the request parameters.
        /// </summary>
        public AttachmentToBeSigned(byte[] anchorkey, AttachParameters p)
            : this(anchorkey, p.ContentKey, p.ContentType, p.Index) { }

        /// <summary>
        /// Takes the index from the result's ContentIndex, so a result and its request can build
        /// the same signed content.
        /// </summary>
        public AttachmentToBeSigned(byte[] anchorkey, AttachResult ar)
            : this(anchorkey, ar.ContentKey, ar.ContentType, ar.ContentIndex) { }

        /// <summary>
        /// The binary anchor key of the item the content is attached to.
        /// </summary>
        public byte[] AnchorKey;

        /// <summary>
        /// The binary content key around the storage object.
        /// </summary>
        public byte[] ContentKey;

        /// <summary>
        /// Format name declaring the encoding syntax of the content.
        /// </summary>
        public String ContentType;

        /// <summary>
        /// Content index name.
        /// </summary>
        public String Index;

        /// <summary>
        /// True only when all four fields are set; an empty string or array still counts as
        /// present.
        /// </summary>
        public bool IsValid()
        {
            return null != this.AnchorKey && null != this.ContentKey &&
                null != this.ContentType && null != this.Index;
        }
    }
}
