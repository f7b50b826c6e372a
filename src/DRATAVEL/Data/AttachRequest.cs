using System.Collections.Generic;

namespace DRATAVEL.Data
{
    /// <summary>
    /// Abstract item attachment interface; this provides the
    /// persister with a stable view of potentially arbitrary
    /// item client context.
    /// </summary>
    public class AttachRequest
    {
        /// <summary>
        /// The binary anchor key of the item the content is attached to.
        /// </summary>
        public byte[] AnchorKey;

        /// <summary>
        /// A <see cref="List{T}" /> that has zero or more <see cref="AttachParameters"/>;
        /// e.g. for a given item, one may simultaneously write an attachment and detach
        /// several previous attachments (i.e. for replacing of one set with another).
        /// 
        /// All actions apply to the same item atomically.
        /// </summary>
        public List<AttachParameters> Parameters;
    }
}
