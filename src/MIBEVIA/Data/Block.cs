using System.Collections.Generic;
using System.Linq;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
{
    /// <summary>
    /// One block of an account's ledger: linked to the previous block's key, numbered, holding
    /// records and the signatures over them.
    /// </summary>
    public class Block
    {
        public byte[] Previous;             // Key of the previous block (null for the first)
        public long Sequence;               // Position in the ledger, from 1
        public List<Record> Records;
        public List<Signature> Signatures;
        public List<object> Attributes;     // Local additions (as the transfer coin), not signed

        /// <summary>
        /// A copy of the block with the signature added; the block itself is not changed.
        /// </summary>
        public Block WithSignature(Signature signature) => WithSignatures(new[] { signature });

        /// <summary>
        /// A copy of the block with the signatures added after the present ones.
        /// </summary>
        public Block WithSignatures(IEnumerable<Signature> signatures)
        {
            return new Block
            {
                Previous = Previous,
                Sequence = Sequence,
                Records = Records,
                Signatures = (Signatures ?? Enumerable.Empty<Signature>()).Concat(signatures ?? Enumerable.Empty<Signature>()).ToList(),
                Attributes = Attributes,
            };
        }

        /// <summary>
        /// A copy of the block with the attribute added.
        /// </summary>
        public Block WithAttribute(object attribute)
        {
            return new Block
            {
                Previous = Previous,
                Sequence = Sequence,
                Records = Records,
                Signatures = Signatures,
                Attributes = (Attributes ?? Enumerable.Empty<object>()).Concat(new[] { attribute }).ToList(),
            };
        }

        public override string ToString() => "BLOCK(" + Sequence + "," + (Records?.Count ?? 0) + "," + (Signatures?.Count ?? 0) + ")";
    }
}
