using System.Collections.Generic;

namespace DRATAVEL.Data
{
    /// <summary>
    /// Holds the access control entries; the list may mix base entries and records.
    /// </summary>
    public class AttachmentAccessControl
    {
        /// <summary>
        /// <para>Access control entries are record collections that define permissions assigned to
        /// the given user names for access to the item data object. These control three
        /// aspects of indexing: <em>i)</em> client interactive retrieval rights;
        /// <em>ii)</em> content indexing by requesting applications; <em>iii)</em>
        /// expected disposition of content changes to the indexed content.</para>
        /// 
        /// This member is only used and populated in the context of the CUBE service,
        /// for attachments to items in item state 'N' sit <see cref="ItemStateCode.Normal"/>.
        /// </summary>
        public List<AccessControlEntry> Entries;
    }
}
