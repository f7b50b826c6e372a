using Common;
using DRATAVEL.Data;

namespace DORLERIA.Drivers.CUBE.Data
{
    /// <summary>
    /// Anchor, attachment and signature to verify together.
    /// </summary>
    [ObjectDebugCompact]
    public class CubeSignatureData
    {
        /// <summary>
        /// All three fields are read together when a signature is checked.
        /// </summary>
        public byte[] AnchorKey;
        public AttachResult Attachment;
        public AttachmentSignature Signature;
    }
}
