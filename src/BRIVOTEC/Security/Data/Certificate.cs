/*
 * Models a certificate as a disposition, a subject and a list of signatures, with text forms for
 * display and debugging.
 */
using Common;
using BRIVOTEC.Security.Abstract;
using Serialization.BER.Attributes;
using System.Linq;

namespace BRIVOTEC.Security.Data
{
    public class Certificate
    {
        /// <summary>
        /// The BER ordinals fix the encoding order: disposition, then subject, then signatures.
        /// </summary>
        [BEROrdinal(0)]
        public CertificateDisposition Disposition;

        [BEROrdinal(1)]
        public Subject Subject;

        [BEROrdinal(2)]
        public Signature[] Signatures;

        public override string ToString() => string.Join(":", Subject.NetworkName, Subject.PublicKey, Disposition);


        /// <summary>
        /// A signature with no public key of its own is listed under the subject's key, as a
        /// self-signature.
        /// </summary>
        public string ToDebugString()
            => Subject + " $ (" + Signatures.Select(s => (s.PublicKey ?? Subject.PublicKey).KeyIdentifier).ToSeparatorList() + ")";
    }
}
