using System.Collections.Generic;

namespace DRATAVEL.Data
{
    /// <summary>
    /// A container for <see cref="AttachParameters"/>; this is used when making
    /// calls to replace all content attachments on an item.
    /// </summary>
    public class AttachParameterCollection
    {
        /// <summary>
        /// Each element replaces one attachment in a replace-all call.
        /// </summary>
        public List<AttachParameters> Items;
    }
}
